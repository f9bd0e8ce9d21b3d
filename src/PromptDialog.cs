/*
 * Builds a modal input window in code with a label, a text box prefilled with the initial text,
 * and OK and Cancel buttons. Ask blocks until the window closes and returns the typed text only
 * when OK was clicked, otherwise null.
 */
using System.Windows;
using System.Windows.Controls;

namespace FiniteDrive;

/// <summary>Small themed text-prompt dialog — WPF has no built-in input box.</summary>
public static class PromptDialog
{
    public static string? Ask(string title, string label, string initial = "")
    {
        string? result = null;

        var tb = new TextBox
        {
            Text = initial,
            Margin = new Thickness(0, 8, 0, 14),
            Padding = new Thickness(7),
            FontSize = 14,
        };

        var ok = new Button { Content = "OK", Width = 84, Height = 30,
            Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Width = 84, Height = 30, IsCancel = true };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(new TextBlock { Text = label, FontSize = 13 });
        root.Children.Add(tb);
        root.Children.Add(buttons);

        var win = new Window
        {
            Title = title,
            Content = root,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
        };
        // An owner is set only when the main window is loaded, because WPF rejects an owner that
        // has not been shown.
        if (Application.Current?.MainWindow is { IsLoaded: true } owner) win.Owner = owner;

        // OK captures the text before setting DialogResult closes the window; Enter triggers OK
        // through IsDefault, and Esc or closing the window gives a non-true result.
        ok.Click += (_, _) => { result = tb.Text; win.DialogResult = true; };
        // Selecting all on load lets typing replace the initial text.
        win.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };

        return win.ShowDialog() == true ? result : null;
    }
}
