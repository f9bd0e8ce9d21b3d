using System.Drawing;
using System.Windows;
using Forms = System.Windows.Forms;

namespace FiniteSuite.Core;

/// <summary>A notification-area icon for a suite app's main window, alive as long as the window.</summary>
public static class TrayHost
{
    // The view model is taken for apps whose tray shows state; the icon itself needs only the window.
    public static void Attach(Window window, AppDescriptor app, object viewModel)
    {
        var menu = new Forms.ContextMenuStrip();
        var icon = new Forms.NotifyIcon { Icon = SystemIcons.Application, Text = app.Name, ContextMenuStrip = menu, Visible = true };

        void Open()
        {
            window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }

        menu.Items.Add("Open", null, (_, _) => Open());
        menu.Items.Add("Exit", null, (_, _) => window.Close());
        icon.DoubleClick += (_, _) => Open();
        window.Closed += (_, _) => icon.Dispose();
    }
}
