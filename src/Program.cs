/*
 * Starts the desktop program by building the main window, handing it to DesktopShell and running
 * its message loop; once the window is first shown, it fetches the latest release and starts the
 * downloaded installer when that release's version exceeds this assembly's.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var window = new Form { Text = "工作台" };
        new DesktopShell(window);
        // Checks for a newer release once; any failure is reported and the program goes on.
        window.Shown += async delegate
        {
            try
            {
                var release = await DesktopRelease.Latest();
                if (release.Version > typeof(Program).Assembly.GetName().Version)
                    Process.Start(await release.Download());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        };
        Application.Run(window);
    }
}
