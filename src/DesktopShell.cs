/*
 * Keeps a window's title-bar, taskbar and notification-area icons sized for the current DPI, and
 * gives the window a tray menu to reopen, hide or close it. The constructor hooks window events:
 * handle creation, DPI changes and showing the window all call RefreshIcons. RefreshIcons measures
 * each size and extracts the assembly file's first icon at that size, replacing only icons whose
 * width changed. Resize records the last non-minimized state so that Open can restore it.
 * Disposing the window disposes the shell, which releases the tray icon, the menu and the cached
 * icons.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class DesktopShell : IDisposable
{
    private readonly Form window;
    private readonly NotifyIcon tray = new NotifyIcon { Text = "AI小酷" };
    private readonly ContextMenuStrip menu = new ContextMenuStrip();
    private Icon smallIcon;
    private Icon largeIcon;
    private Icon trayIcon;
    /// <summary>
    /// Last non-minimized state seen by Resize. It starts as Normal, so a window minimized before
    /// any resize is restored to Normal.
    /// </summary>
    private FormWindowState restoreState;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string title);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetricsForDpi(int metric, uint dpi);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int metric);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr which, IntPtr icon);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint PrivateExtractIcons(
        string path,
        int index,
        int width,
        int height,
        out IntPtr icon,
        out uint resourceId,
        uint count,
        uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    internal DesktopShell(Form window)
    {
        this.window = window;
        menu.Items.Add("打开工作台", null, delegate { Open(); });
        var hide = menu.Items.Add("收起到托盘", null, delegate { window.Hide(); });
        // The hide item is re-evaluated each time the menu opens, so it is enabled only while the
        // window is visible.
        menu.Opening += delegate { hide.Enabled = window.Visible; };
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出 AI小酷", null, delegate { window.Close(); });

        tray.ContextMenuStrip = menu;
        tray.MouseClick += delegate (object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) Open();
        };
        window.Resize += delegate
        {
            if (window.WindowState != FormWindowState.Minimized)
                restoreState = window.WindowState;
        };
        window.HandleCreated += delegate { RefreshIcons(); };
        // Mono's Windows Forms has no DpiChanged, and naming it there fails the whole constructor.
        if (typeof(Form).GetEvent("DpiChanged") != null) RefreshIconsOnDpiChanged();
        window.Shown += delegate
        {
            RefreshIcons();
            // The tray icon becomes visible only after RefreshIcons has assigned tray.Icon, so it
            // never appears without an image.
            tray.Visible = true;
        };
        window.Disposed += delegate { Dispose(); };
    }

    /// <summary>
    /// Runs only after the constructor's reflection check finds the event.
    /// </summary>
    private void RefreshIconsOnDpiChanged()
    {
        window.DpiChanged += delegate { RefreshIcons(); };
    }

    private void Open()
    {
        if (!window.Visible) window.Show();
        if (window.WindowState == FormWindowState.Minimized) window.WindowState = restoreState;
        window.Activate();
    }

    /// <summary>
    /// Uses the per-window DPI metric when GetDpiForWindow exists and returns nonzero. On systems
    /// lacking that entry point, or when it returns zero, it falls back to the system-wide metric.
    /// </summary>
    private static int IconSize(IntPtr handle, int metric)
    {
        try
        {
            var dpi = GetDpiForWindow(handle);
            if (dpi != 0) return GetSystemMetricsForDpi(metric, dpi);
        }
        catch (EntryPointNotFoundException)
        {
        }
        return GetSystemMetrics(metric);
    }

    /// <summary>
    /// Extracts one size×size icon from resource index 0 of the assembly file, or returns the
    /// generic application icon at that size on failure. The clone gives the returned Icon its own
    /// copy, so the extracted native handle can be destroyed in finally.
    /// </summary>
    private static Icon AtSize(int size)
    {
        IntPtr handle;
        uint id;
        var extracted = PrivateExtractIcons(
                typeof(DesktopShell).Assembly.Location,
                0, size, size, out handle, out id, 1, 0);
        if (extracted != 1 || handle == IntPtr.Zero)
            return new Icon(SystemIcons.Application, size, size);
        try { return (Icon)Icon.FromHandle(handle).Clone(); }
        finally { DestroyIcon(handle); }
    }

    internal void RefreshIcons()
    {
        // With no handle, or after disposal, there is no window to send WM_SETICON to.
        if (!window.IsHandleCreated || window.IsDisposed) return;
        var handle = window.Handle;
        var small = IconSize(handle, 49); // SM_CXSMICON
        var large = IconSize(handle, 11); // SM_CXICON
        // If the taskbar window is not found, the zero handle makes IconSize fall back to the
        // system metric.
        var notification = IconSize(FindWindow("Shell_TrayWnd", null), 49);

        // Old icons are disposed only after WM_SETICON points the window at the new ones. For
        // example, moving from 96 to 144 DPI changes the small width from 16 to 24, and the
        // 16-pixel icon is disposed last.
        var oldSmall = smallIcon;
        var oldLarge = largeIcon;
        var oldTray = trayIcon;
        if (smallIcon == null || smallIcon.Width != small)
            smallIcon = AtSize(small);
        if (largeIcon == null || largeIcon.Width != large)
            largeIcon = AtSize(large);
        if (trayIcon == null || trayIcon.Width != notification)
            tray.Icon = trayIcon = AtSize(notification);

        SendMessage(handle, 0x0080, IntPtr.Zero, smallIcon.Handle); // WM_SETICON/ICON_SMALL
        SendMessage(handle, 0x0080, new IntPtr(1), largeIcon.Handle); // ICON_BIG
        if (oldSmall != null && !ReferenceEquals(oldSmall, smallIcon)) oldSmall.Dispose();
        if (oldLarge != null && !ReferenceEquals(oldLarge, largeIcon)) oldLarge.Dispose();
        if (oldTray != null && !ReferenceEquals(oldTray, trayIcon)) oldTray.Dispose();
    }

    public void Dispose()
    {
        // Hiding first removes the notification-area icon before the NotifyIcon is disposed.
        tray.Visible = false;
        tray.Dispose();
        menu.Dispose();
        if (smallIcon != null) smallIcon.Dispose();
        if (largeIcon != null) largeIcon.Dispose();
        if (trayIcon != null) trayIcon.Dispose();
    }
}
