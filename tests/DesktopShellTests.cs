using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class DesktopShellTests
{
    private static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    [Fact]
    public void TrayMenuHidesOpensAndExits()
    {
        var window = new Form { Text = "工作台" };
        var shell = new DesktopShell(window);
        var shown = false;
        window.Shown += delegate { shown = true; };
        window.Show();
        while (!shown) Application.DoEvents();

        var tray = Field<NotifyIcon>(shell, "tray");
        var menu = Field<ContextMenuStrip>(shell, "menu");
        Assert.True(tray.Visible);
        // The stand-in extracts no icon, so the tray shows the stock icon at the small-icon size
        // (16); Mono's stock icon has a 32-pixel image only and keeps that size.
        Assert.Equal(new Icon(SystemIcons.Application, 16, 16).Size, tray.Icon.Size);

        var open = menu.Items[0];
        var hide = menu.Items[1];
        hide.PerformClick();
        Assert.False(window.Visible);
        menu.Show();
        menu.Close();
        Assert.False(hide.Enabled);
        open.PerformClick();
        Assert.True(window.Visible);

        menu.Items[3].PerformClick();
        Assert.True(window.IsDisposed);
        Assert.False(tray.Visible);
    }
}
