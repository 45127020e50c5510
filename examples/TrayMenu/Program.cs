namespace QuataNo.RealLauncher.Presentation;

/// <summary>
/// Stands in for the launcher's WPF window: a plain window with the tray icon and its menu. Open and
/// hide show or hide the window and call UpdateWindowState; exit ends the program. The same menu
/// opens on a right click in the window, for desktops without a tray.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        using var window = new Form { Text = "bravara 런처", ClientSize = new Size(640, 400) };
        var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        using var menu = new LauncherTrayContextMenu(icon);
        using var tray = new NotifyIcon { Icon = icon, Text = window.Text, ContextMenuStrip = menu, Visible = true };
        window.ContextMenuStrip = menu;
        menu.UpdateWindowState(true);
        menu.OpenLauncherRequested += (_, _) => SetVisible(true);
        menu.HideLauncherRequested += (_, _) => SetVisible(false);
        menu.SettingsRequested += (_, _) => Console.WriteLine("settings");
        menu.ExitLauncherRequested += (_, _) =>
        {
            Console.WriteLine("exit");
            tray.Visible = false;
            Application.Exit();
        };
        // Closing the window only hides it to the tray, as the launcher does.
        window.FormClosing += (_, eventArgs) =>
        {
            if (eventArgs.CloseReason != CloseReason.UserClosing) return;
            eventArgs.Cancel = true;
            SetVisible(false);
        };
        Application.Run(window);

        void SetVisible(bool visible)
        {
            Console.WriteLine(visible ? "open" : "hide");
            window.Visible = visible;
            if (visible) window.Activate();
            menu.UpdateWindowState(visible);
        }
    }
}
