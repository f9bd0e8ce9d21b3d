/*
 * Drives a WPF file browser against a REST API. It keeps the sign-in state, the open folder's
 * entries and a breadcrumb trail, and exposes them with commands for binding. Commands start async
 * methods without awaiting them, so each method sets IsBusy, Status and Error itself and catches
 * its own failures. Every folder change goes through LoadFolderAsync, which sets CurrentFolderId
 * and refills Entries. The navigation methods keep the last crumb equal to that folder. A sign-in
 * or a restored session token must succeed before browsing, and an auth failure while loading
 * signs the user out.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Input;
using FiniteSuite.Core;
using Microsoft.Win32;

namespace FiniteDrive;

/// <summary>
/// File browser over FiniteDrive's REST API.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    public const string Version = "1.0.0";
    /// <summary>
    /// The API client, the session store (keyed by App.Id) and the update checker below are all
    /// built from this descriptor.
    /// </summary>
    private static readonly AppDescriptor App = SuiteApps.Drive;

    private readonly ApiClient _api = new(App);
    private readonly SessionStore _store = new(App.Id);
    private readonly UpdateService _updater = new(App, Version);

    public ObservableCollection<DriveEntry> Entries { get; } = new();
    public ObservableCollection<Crumb> Breadcrumbs { get; } = new();

    private bool _authed, _busy, _searchMode;
    private string _status = "", _error = "", _email = "", _userName = "", _orgName = "";
    private string _usageText = "", _searchQuery = "", _updateText = "";

    public MainViewModel()
    {
        // Each command discards the task its method returns; refreshing reloads whatever
        // CurrentFolderId holds.
        RefreshCommand = new RelayCommand(() => _ = LoadFolderAsync(CurrentFolderId));
        // Up is enabled only below the root crumb and outside search results; LoadFolderAsync
        // re-raises CanExecuteChanged because these inputs change without notifying the command.
        UpCommand = new RelayCommand(() => _ = NavigateUpAsync(), () => Breadcrumbs.Count > 1 && !SearchMode);
        OpenCommand = new RelayCommand(p => { if (p is DriveEntry e) _ = OpenAsync(e); });
        DownloadCommand = new RelayCommand(p => { if (p is DriveEntry e && !e.IsFolder) _ = DownloadAsync(e); });
        UploadCommand = new RelayCommand(() => _ = UploadAsync());
        NewFolderCommand = new RelayCommand(() => _ = NewFolderAsync());
        SearchCommand = new RelayCommand(() => _ = SearchAsync());
        // Searching never changes CurrentFolderId, so clearing reloads the folder that was open
        // before the search.
        ClearSearchCommand = new RelayCommand(() => { SearchQuery = ""; SearchMode = false; _ = LoadFolderAsync(CurrentFolderId); });
        CrumbCommand = new RelayCommand(p => { if (p is Crumb c) _ = NavigateToCrumbAsync(c); });
        LogoutCommand = new RelayCommand(Logout);
    }

    /// <summary>
    /// Notifying IsLoginVisible too makes the login view and the browser swap together.
    /// </summary>
    public bool IsAuthenticated { get => _authed; set { if (Set(ref _authed, value)) OnPropertyChanged(nameof(IsLoginVisible)); } }
    public bool IsLoginVisible => !_authed;
    public bool IsBusy { get => _busy; set { if (Set(ref _busy, value)) OnPropertyChanged(nameof(NotBusy)); } }
    public bool NotBusy => !_busy;
    public string Status { get => _status; set => Set(ref _status, value); }
    public string Error { get => _error; set { if (Set(ref _error, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(_error);
    public string Email { get => _email; set => Set(ref _email, value); }
    public string UserName { get => _userName; set => Set(ref _userName, value); }
    public string OrgName { get => _orgName; set => Set(ref _orgName, value); }
    public string UsageText { get => _usageText; set => Set(ref _usageText, value); }
    public string SearchQuery { get => _searchQuery; set => Set(ref _searchQuery, value); }
    public bool SearchMode { get => _searchMode; set => Set(ref _searchMode, value); }
    public string UpdateText { get => _updateText; set { if (Set(ref _updateText, value)) OnPropertyChanged(nameof(HasUpdate)); } }
    public bool HasUpdate => !string.IsNullOrEmpty(_updateText);

    /// <summary>Null = root.</summary>
    public string? CurrentFolderId { get; private set; }

    public ICommand RefreshCommand { get; }
    public ICommand UpCommand { get; }
    public ICommand OpenCommand { get; }      // folders navigate; files download then open
    public ICommand DownloadCommand { get; }
    public ICommand UploadCommand { get; }
    public ICommand NewFolderCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand CrumbCommand { get; }
    public ICommand LogoutCommand { get; }

    /// <summary>
    /// The stored token is restored on the client and checked with a profile request; if that
    /// throws ApiException the token is discarded and the login view stays. The update check runs
    /// either way and is not awaited.
    /// </summary>
    public async Task InitializeAsync()
    {
        var saved = _store.Load();
        if (!string.IsNullOrEmpty(saved))
        {
            _api.RestoreSession(saved);
            try
            {
                await LoadMeAsync();
                IsAuthenticated = true;
                // The trail always starts with a root crumb whose null id means the top level;
                // sign-in does the same reset.
                Breadcrumbs.Clear();
                Breadcrumbs.Add(new Crumb(null, "My Drive"));
                await LoadFolderAsync(null);
            }
            catch (ApiException)
            {
                _store.Clear();
                IsAuthenticated = false;
            }
        }
        _ = CheckUpdateAsync();
    }

    public async Task SignInAsync(string password)
    {
        Error = "";
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(password))
        {
            Error = "Enter your email and password.";
            return;
        }
        IsBusy = true;
        Status = "Signing in…";
        try
        {
            await _api.PostJsonAsync("/api/auth/login", new { username = Email.Trim(), password });
            // The client holds the session token after the login call; it is persisted only when
            // non-empty, so InitializeAsync can resume it on the next start.
            var token = _api.SessionToken;
            if (!string.IsNullOrEmpty(token)) _store.Save(token);
            await LoadMeAsync();
            IsAuthenticated = true;
            Breadcrumbs.Clear();
            Breadcrumbs.Add(new Crumb(null, "My Drive"));
            await LoadFolderAsync(null);
        }
        catch (ApiException ex)
        {
            // A 401 is recognised by the exception's message text; other API errors show their
            // message unchanged, and non-API failures get a reachability prefix.
            Error = ex.Message == "HTTP 401" ? "Invalid email or password." : ex.Message;
        }
        catch (Exception ex)
        {
            Error = "Could not reach FiniteDrive. " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            Status = "";
        }
    }

    /// <summary>
    /// The user object may be nested under "user" or be the root itself; the name falls back from
    /// name to display_name to email, then to empty.
    /// </summary>
    private async Task LoadMeAsync()
    {
        var j = await _api.GetJsonAsync("/api/me");
        var u = j.TryGetProperty("user", out var o) ? o : j;
        UserName = Str(u, "name", Str(u, "display_name", Str(u, "email", "")));
        OrgName = Str(u, "organization_name");
        if (j.TryGetProperty("usage", out var usage))
        {
            var used = Lng(usage, "used");
            var quota = Lng(usage, "quota");
            // With quota > 0 the text reads "<used> of <quota> used"; with quota 0 but used > 0 it
            // reads "<used> used"; with both 0 the previous UsageText is kept.
            if (quota > 0) UsageText = DriveEntry.HumanSize(used) + " of " + DriveEntry.HumanSize(quota) + " used";
            else if (used > 0) UsageText = DriveEntry.HumanSize(used) + " used";
        }
    }

    /// <summary>
    /// Error is not touched, so a caller can set a message afterwards that the login view then
    /// shows.
    /// </summary>
    private void Logout()
    {
        _store.Clear();
        _api.ClearSession();
        IsAuthenticated = false;
        Entries.Clear();
        Breadcrumbs.Clear();
        Email = ""; UserName = ""; UsageText = "";
        SearchMode = false; SearchQuery = "";
    }

    // ── Browsing ─────────────────────────────────────────────────────
    private async Task LoadFolderAsync(string? folderId)
    {
        // Setting the id before the request lets refresh, upload and new-folder target this
        // folder; leaving search mode here means any folder load ends a search.
        CurrentFolderId = folderId;
        SearchMode = false;
        IsBusy = true; Status = "Loading…"; Error = "";
        try
        {
            // A null id asks for the root with no query string; other ids are URL-escaped, e.g. "a
            // b" becomes folder_id=a%20b.
            var path = "/api/drive" + (folderId is null ? "" : "?folder_id=" + Uri.EscapeDataString(folderId));
            var j = await _api.GetJsonAsync(path);
            Entries.Clear();
            // Folders are added before files, so they list first; a missing or non-array section
            // is skipped rather than treated as an error.
            if (j.TryGetProperty("folders", out var folders) && folders.ValueKind == JsonValueKind.Array)
                foreach (var f in folders.EnumerateArray())
                    Entries.Add(new DriveEntry
                    {
                        IsFolder = true,
                        Id = Str(f, "id"), Name = Str(f, "name"),
                        ItemCount = Int(f, "item_count"), ShareCount = Int(f, "share_count"),
                        Updated = Str(f, "updated_at"),
                    });
            if (j.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
                foreach (var f in files.EnumerateArray())
                    Entries.Add(new DriveEntry
                    {
                        IsFolder = false,
                        Id = Str(f, "id"), Name = Str(f, "name"),
                        Size = Lng(f, "size"), MimeType = Str(f, "mime_type"),
                        ShareCount = Int(f, "share_count"), Updated = Str(f, "updated_at"),
                    });
            // The count covers folders and files together.
            Status = Entries.Count == 0 ? "This folder is empty" : $"{Entries.Count} item(s)";
            (UpCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
        catch (ApiException ex) when (ex.IsAuth)
        {
            // Signing out first and setting the message after makes it appear with the login view.
            Logout();
            Error = "Session expired — please sign in again.";
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task NavigateIntoAsync(DriveEntry folder)
    {
        Breadcrumbs.Add(new Crumb(folder.Id, folder.Name));
        await LoadFolderAsync(folder.Id);
    }

    private async Task NavigateUpAsync()
    {
        // At the root crumb there is nothing above; otherwise the last crumb is dropped and the
        // new last one is loaded.
        if (Breadcrumbs.Count <= 1) return;
        Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);
        await LoadFolderAsync(Breadcrumbs[^1].Id);
    }

    private async Task NavigateToCrumbAsync(Crumb crumb)
    {
        // With [My Drive, A, B] and A clicked, idx is 1, so B is removed and A is loaded; a crumb
        // not in the trail is ignored.
        var idx = Breadcrumbs.IndexOf(crumb);
        if (idx < 0) return;
        while (Breadcrumbs.Count > idx + 1) Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);
        await LoadFolderAsync(crumb.Id);
    }

    private async Task OpenAsync(DriveEntry e)
    {
        if (e.IsFolder) { await NavigateIntoAsync(e); return; }

        // Files: download to a temp location and open with the OS default app.
        IsBusy = true; Status = "Opening " + e.Name + "…"; Error = "";
        try
        {
            var bytes = await _api.GetBytesAsync("/api/files/" + Uri.EscapeDataString(e.Id) + "/download");
            // Files land in a FiniteDrive folder under the temp path, so opening another file with
            // the same name overwrites the earlier copy.
            var dir = Path.Combine(Path.GetTempPath(), "FiniteDrive");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, SafeName(e.Name));
            await File.WriteAllBytesAsync(path, bytes);
            // UseShellExecute hands the path to the shell, which opens it with the program
            // associated with its extension.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Status = "";
        }
        catch (Exception ex) { Error = "Could not open: " + ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task DownloadAsync(DriveEntry e)
    {
        // The dialog comes before any busy state, so cancelling leaves the view untouched.
        var dlg = new SaveFileDialog { FileName = e.Name, Title = "Save file" };
        if (dlg.ShowDialog() != true) return;
        IsBusy = true; Status = "Downloading " + e.Name + "…"; Error = "";
        try
        {
            var bytes = await _api.GetBytesAsync("/api/files/" + Uri.EscapeDataString(e.Id) + "/download");
            await File.WriteAllBytesAsync(dlg.FileName, bytes);
            Status = "Saved " + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex) { Error = "Download failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task UploadAsync()
    {
        var dlg = new OpenFileDialog { Multiselect = true, Title = "Upload to FiniteDrive" };
        if (dlg.ShowDialog() != true) return;
        IsBusy = true; Error = "";
        try
        {
            var done = 0;
            // Files go up one at a time; a failure stops the loop, files already sent stay
            // uploaded, and no reload happens.
            foreach (var file in dlg.FileNames)
            {
                done++;
                Status = $"Uploading {Path.GetFileName(file)} ({done}/{dlg.FileNames.Length})…";
                var bytes = await File.ReadAllBytesAsync(file);
                var url = "/api/files/upload?name=" + Uri.EscapeDataString(Path.GetFileName(file));
                if (CurrentFolderId is not null) url += "&folder_id=" + Uri.EscapeDataString(CurrentFolderId);
                await _api.PutBytesAsync(url, bytes, "application/octet-stream");
            }
            // The reload's own item-count status is then replaced by the upload summary.
            await LoadFolderAsync(CurrentFolderId);
            Status = $"Uploaded {dlg.FileNames.Length} file(s)";
        }
        catch (Exception ex) { Error = "Upload failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task NewFolderAsync()
    {
        // A cancelled or blank prompt creates nothing; the parent is the open folder, null at the
        // root.
        var name = PromptDialog.Ask("New folder", "Folder name:", "Untitled folder");
        if (string.IsNullOrWhiteSpace(name)) return;
        IsBusy = true; Error = "";
        try
        {
            await _api.PostJsonAsync("/api/folders", new { name = name.Trim(), parent_id = CurrentFolderId });
            await LoadFolderAsync(CurrentFolderId);
        }
        catch (Exception ex) { Error = "Could not create folder: " + ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task SearchAsync()
    {
        // Queries shorter than two characters after trimming don't search; if results were
        // showing, the open folder is reloaded instead.
        var q = SearchQuery.Trim();
        if (q.Length < 2)
        {
            if (SearchMode) { SearchMode = false; await LoadFolderAsync(CurrentFolderId); }
            return;
        }
        IsBusy = true; Error = ""; Status = "Searching…";
        try
        {
            var j = await _api.PostJsonAsync("/api/search", new { q });
            Entries.Clear();
            // Entries are cleared and search mode set only after a response arrives, so a failed
            // search leaves the current list in place.
            SearchMode = true;
            // Every result is listed as a file, with an optional snippet.
            if (j.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
                foreach (var f in results.EnumerateArray())
                    Entries.Add(new DriveEntry
                    {
                        IsFolder = false,
                        Id = Str(f, "id"), Name = Str(f, "name"),
                        Size = Lng(f, "size"), MimeType = Str(f, "mime_type"),
                        Snippet = f.TryGetProperty("snippet", out var sn) ? sn.GetString() : null,
                    });
            Status = $"{Entries.Count} result(s) for “{q}”";
        }
        catch (Exception ex) { Error = "Search failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task CheckUpdateAsync()
    {
        var info = await _updater.CheckAsync();
        // A null result or one with Available false leaves UpdateText unchanged.
        if (info is { Available: true }) UpdateText = "Update available: v" + info.Version;
    }

    // ── helpers ──────────────────────────────────────────────────────
    private static string Str(JsonElement e, string prop, string def = "") =>
        e.TryGetProperty(prop, out var v) && v.ValueKind != JsonValueKind.Null
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? def : v.ToString())
            : def;

    /// <summary>
    /// Returns 0 when the property is missing, null, non-numeric, fractional or outside long range;
    /// Int below follows the same rules with int range, so 3000000000 yields 0 there.
    /// </summary>
    private static long Lng(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    private static int Int(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

    /// <summary>
    /// Each character the OS forbids in file names becomes '_', e.g. "a/b.txt" becomes "a_b.txt";
    /// an empty or whitespace-only result becomes "file".
    /// </summary>
    private static string SafeName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "file" : name;
    }
}
