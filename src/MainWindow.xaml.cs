/*
 * Backs a window that binds to a view model, attaches it to the tray and loads data once the
 * window appears, then asks for a refresh every 15 seconds while signed in. The password field
 * toggles between a masked box and a plain text box, and the text is copied across on each switch.
 * Each file-list row is a DriveEntry that turns raw fields into display text and icon glyphs.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FiniteSuite.Core;

namespace FiniteDrive;

public partial class MainWindow : Window
{
    private readonly DispatcherTimer _sync;
    private readonly MainViewModel _vm = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        TrayHost.Attach(this, SuiteApps.Drive, _vm);

        // Initialization waits for the Loaded event rather than running in the constructor, and
        // the handler awaits it without blocking the UI thread.
        Loaded += async (_, _) => await _vm.InitializeAsync();

        _sync = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // DispatcherTimer ticks on the UI thread, so the command runs directly; a tick does
        // nothing while signed out or while the command reports it cannot execute.
        _sync.Tick += (_, _) =>
        {
            if (_vm.IsAuthenticated && _vm.RefreshCommand.CanExecute(null))
                _vm.RefreshCommand.Execute(null);
        };
        _sync.Start();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
        => await _vm.SignInAsync(CurrentPassword());

    // Show/hide password.
    private void Eye_Click(object sender, RoutedEventArgs e)
    {
        // The password is copied into the newly shown control before the swap, so the text
        // survives every toggle in either direction.
        if (EyeBtn.IsChecked == true)
        {
            PwReveal.Text = PwBox.Password;
            PwBox.Visibility = Visibility.Collapsed;
            PwReveal.Visibility = Visibility.Visible;
            EyeGlyph.Text = "\uED1A";
            EyeBtn.ToolTip = "Hide password";
        }
        else
        {
            PwBox.Password = PwReveal.Text;
            PwReveal.Visibility = Visibility.Collapsed;
            PwBox.Visibility = Visibility.Visible;
            EyeGlyph.Text = "\uE7B3";
            EyeBtn.ToolTip = "Show password";
        }
    }

    /// <summary>
    /// Reads from whichever control is currently visible, since only that one holds the latest
    /// edits.
    /// </summary>
    private string CurrentPassword() => EyeBtn.IsChecked == true ? PwReveal.Text : PwBox.Password;

    // ---- toolbar actions ----
    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _vm.SearchCommand.Execute(null);
    }

    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Nothing opens unless the selected item is a DriveEntry.
        if (List.SelectedItem is DriveEntry d) _vm.OpenCommand.Execute(d);
    }
}

/// <summary>A single row in the file list.</summary>
public sealed class DriveEntry
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsFolder { get; init; }
    public string MimeType { get; init; } = "";
    public long Size { get; init; }
    public string Updated { get; init; } = "";
    public int ItemCount { get; init; }   // folders only
    public int ShareCount { get; init; }   // who a folder is shared with; 0 = just you
    public string Snippet { get; init; }   // a plain-text fragment naming the match

    private static string Ch(int codepoint) => char.ConvertFromUtf32(codepoint);

    // Segoe Fluent Icons ink; when MimeType is empty the extension becomes the fallback signal.
    public string Glyph => IsFolder ? Ch(0xE8B7) : GlyphForFile(MimeType, Name);

    /// <summary>
    /// The rules are checked in order and the first match wins, so a MIME type starting with
    /// "image/" outranks a ".pdf" extension. Anything that matches no rule gets the final glyph.
    /// </summary>
    private static string GlyphForFile(string mime, string name)
    {
        mime = (mime ?? "").ToLowerInvariant();
        var ext = System.IO.Path.GetExtension(name).ToLowerInvariant();

        if (mime.StartsWith("image/")) return Ch(0xEB9F);
        if (mime.StartsWith("video/")) return Ch(0xE714);
        if (mime.StartsWith("audio/")) return Ch(0xE8D6);
        if (mime.Contains("pdf") || ext == ".pdf") return Ch(0xEA90);
        if (mime.Contains("zip") || ext is ".zip" or ".rar" or ".7z") return Ch(0xE8A5);
        if (ext is ".doc" or ".docx" or ".odt" or ".rtf") return Ch(0xE8A5);
        if (ext is ".xls" or ".xlsx" or ".csv" or ".sheet") return Ch(0xE8A5);
        if (ext is ".ppt" or ".pptx") return Ch(0xE8A5);
        if (mime.StartsWith("text/") || ext is ".txt" or ".xml" or ".log" or ".md" or ".js"
            or ".py" or ".json")
            return Ch(0xE8A5);
        return Ch(0xE7C3);
    }

    /// <summary>
    /// A folder with ItemCount 1 shows "1 item", and one with 0 shows "0 items".
    /// </summary>
    public string SizeText => IsFolder ? $"{ItemCount} item{(ItemCount == 1 ? "" : "s")}" : HumanSize(Size);
    public string UpdatedText => FormatDate(Updated);

    // Segoe Fluent Icons' share glyph when the folder is shared with anyone.
    public string ShareText => ShareCount > 0 ? Ch(0xE72D) : "";

    public bool HasSnippet => !string.IsNullOrWhiteSpace(Snippet);

    /// <summary>
    /// The value is divided by 1024 until it drops below 1024 or the unit reaches TB. For example,
    /// 1536 gives "1.5 KB" and 1024 gives "1 KB". Larger sizes stay in TB, so 2048 TB shows as
    /// "2048 TB".
    /// </summary>
    public static string HumanSize(long bytes)
    {
        if (bytes <= 0) return "0 B";
        string[] u = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes; int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {u[i]}";
    }

    /// <summary>
    /// Timestamps without an offset are taken as UTC and shown in local time. Empty or unparseable
    /// input yields "".
    /// </summary>
    private static string FormatDate(string iso)
        => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToLocalTime().ToString("dd MMM yyyy, HH:mm") : "";
}

/// <summary>One step in the breadcrumb.</summary>
public sealed record Crumb(string Id, string Name);
