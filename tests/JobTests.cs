/*
 * Drives MainViewModel end to end against the in-process server shared through the Server
 * collection fixture. Work that needs a dialog goes through a separate signed-in ApiClient, and
 * the view model then reads the result from the server. xUnit runs the tests of one collection one
 * at a time but in no set order, so each test makes its own data, with Guid-made names where a
 * name must not clash.
 */
using System.Text;
using FiniteSuite.Core;

namespace FiniteDrive.Tests;

/// <summary>Each job of the app, through MainViewModel where it runs without a dialog.</summary>
[Collection(nameof(Server))]
public sealed class JobTests(Server server)
{
    /// <summary>
    /// Same app id as SuiteApps.Drive, so this is the session file the view model is expected to
    /// use; the fixture points XDG_CONFIG_HOME at a temporary folder, which .NET on Unix uses for
    /// ApplicationData.
    /// </summary>
    private readonly SessionStore _store = new(SuiteApps.Drive.Id);

    // Commands start their work and return; it is done when the view model is no longer busy.
    private static async Task RunAsync(MainViewModel vm, System.Windows.Input.ICommand command, object? parameter = null)
    {
        command.Execute(parameter);
        // Polls at most 500 times 10 ms, about five seconds; if the work is still running then,
        // the method returns anyway and the assertions meet unfinished state.
        for (var i = 0; vm.IsBusy && i < 500; i++) await Task.Delay(10);
    }

    private async Task<MainViewModel> SignedInAsync()
    {
        var vm = new MainViewModel { Email = server.Config["Email"]! };
        await vm.SignInAsync(server.Config["Password"]!);
        return vm;
    }

    /// <summary>
    /// The server answers with the new folder's id; a null parentId puts the folder at the root.
    /// </summary>
    private static async Task<string> NewFolderAsync(ApiClient api, string name, string? parentId = null) =>
        (await api.PostJsonAsync("/api/folders", new { name, parent_id = parentId })).GetProperty("id").GetString()!;

    // The view model's upload call, without its file dialog.
    private static Task UploadAsync(ApiClient api, string name, string text, string? folderId = null) =>
        api.PutBytesAsync("/api/files/upload?name=" + Uri.EscapeDataString(name)
            + (folderId is null ? "" : "&folder_id=" + Uri.EscapeDataString(folderId)), Encoding.UTF8.GetBytes(text), "application/octet-stream");

    [Fact]
    public async Task Sign_in_checks_the_fields_and_the_password_then_shows_the_profile_and_the_root()
    {
        // Clearing first lets the final NotNull prove that this sign-in saved the token.
        _store.Clear();
        await UploadAsync(await server.SignedInClientAsync(), "welcome.txt", "hello");
        var vm = new MainViewModel();
        // Email is still empty, so the field check refuses before the server is asked.
        await vm.SignInAsync("x");
        Assert.Equal("Enter your email and password.", vm.Error);
        vm.Email = server.Config["Email"]!;
        await vm.SignInAsync("wrong");
        Assert.Equal("Invalid email or password.", vm.Error);
        Assert.False(vm.IsAuthenticated);

        await vm.SignInAsync(server.Config["Password"]!);
        Assert.True(vm.IsAuthenticated);
        Assert.Equal("", vm.Error);
        Assert.Equal(server.Config["Name"], vm.UserName);
        Assert.Equal(server.Config["Organization"], vm.OrgName);
        // The usage line must end with the configured quota read as 1 GB.
        Assert.Matches(@"^\d.* of 1 GB used$", vm.UsageText);
        Assert.Equal("My Drive", Assert.Single(vm.Breadcrumbs).Name);
        // "hello" is five UTF-8 bytes, hence 5 B.
        Assert.Contains(vm.Entries, e => e.Name == "welcome.txt" && e.SizeText == "5 B");
        Assert.NotNull(_store.Load());
    }

    [Fact]
    public async Task Start_restores_the_saved_session_and_drops_a_refused_one()
    {
        var signedIn = await SignedInAsync();
        var vm = new MainViewModel();
        await vm.InitializeAsync();
        Assert.True(vm.IsAuthenticated);
        Assert.Equal(signedIn.UserName, vm.UserName);
        Assert.Single(vm.Breadcrumbs);

        // A token the server never issued draws a 401, after which the view model must delete the
        // file.
        _store.Save("not-a-session");
        vm = new MainViewModel();
        await vm.InitializeAsync();
        Assert.False(vm.IsAuthenticated);
        Assert.Null(_store.Load());
    }

    [Fact]
    public async Task Browsing_goes_into_folders_and_back_by_Up_and_by_crumb()
    {
        var api = await server.SignedInClientAsync();
        var outer = await NewFolderAsync(api, "Browse " + Guid.NewGuid());
        await UploadAsync(api, "a.txt", "a", outer);
        await NewFolderAsync(api, "Inner", outer);
        var vm = await SignedInAsync();

        await RunAsync(vm, vm.OpenCommand, vm.Entries.Single(e => e.Id == outer));
        Assert.Equal(outer, vm.CurrentFolderId);
        Assert.Equal(2, vm.Breadcrumbs.Count);
        // Folders come first.
        Assert.Equal(["Inner", "a.txt"], vm.Entries.Select(e => e.Name));
        await RunAsync(vm, vm.OpenCommand, vm.Entries[0]);
        Assert.Equal(["My Drive", vm.Breadcrumbs[1].Name, "Inner"], vm.Breadcrumbs.Select(c => c.Name));
        Assert.Equal("This folder is empty", vm.Status);

        await RunAsync(vm, vm.UpCommand);
        Assert.Equal(outer, vm.CurrentFolderId);
        Assert.Equal(2, vm.Entries.Count);
        await RunAsync(vm, vm.CrumbCommand, vm.Breadcrumbs[0]);
        Assert.Null(vm.CurrentFolderId);
        Assert.Single(vm.Breadcrumbs);
        // Back at the root, the outer folder counts its subfolder and its file: 1 + 1 gives 2
        // items.
        Assert.Equal("2 items", vm.Entries.Single(e => e.Id == outer).SizeText);
    }

    [Fact]
    public async Task Upload_new_folder_download_and_open_keep_the_bytes()
    {
        var api = await server.SignedInClientAsync();
        var folder = await NewFolderAsync(api, "Reports " + Guid.NewGuid());
        await UploadAsync(api, "q1 notes.txt", "Quarter one: fine.", folder);
        var vm = await SignedInAsync();
        await RunAsync(vm, vm.OpenCommand, vm.Entries.Single(e => e.Id == folder));
        var file = Assert.Single(vm.Entries);
        // The upload was labelled application/octet-stream, yet the listing reports text/plain,
        // taken from the .txt name; "Quarter one: fine." is 18 bytes.
        Assert.Equal(("q1 notes.txt", "text/plain", 18L), (file.Name, file.MimeType, file.Size));

        Assert.Equal("Quarter one: fine.", Encoding.UTF8.GetString(await api.GetBytesAsync("/api/files/" + file.Id + "/download")));
        // Opening downloads to the temp folder; no app opens it here.
        await RunAsync(vm, vm.OpenCommand, file);
        Assert.Equal("Quarter one: fine.", File.ReadAllText(Path.Combine(Path.GetTempPath(), "FiniteDrive", "q1 notes.txt")));
    }

    [Fact]
    public async Task Search_finds_text_inside_files_and_clearing_lists_the_folder_again()
    {
        await UploadAsync(await server.SignedInClientAsync(), "animals.txt", "Seen today: one ZebraCorn near the river bank.");
        var vm = await SignedInAsync();
        var listed = vm.Entries.Count;

        // The padding and lower case check that the query is trimmed and matched without regard to
        // case.
        vm.SearchQuery = " zebracorn ";
        await RunAsync(vm, vm.SearchCommand);
        Assert.True(vm.SearchMode);
        var hit = Assert.Single(vm.Entries);
        Assert.Equal("animals.txt", hit.Name);
        Assert.Contains("ZebraCorn near", hit.Snippet);

        await RunAsync(vm, vm.ClearSearchCommand);
        Assert.False(vm.SearchMode);
        Assert.Equal("", vm.SearchQuery);
        Assert.Equal(listed, vm.Entries.Count);

        // A one-letter query must leave search mode off and the listing as it was.
        vm.SearchQuery = "z";
        await RunAsync(vm, vm.SearchCommand);
        Assert.False(vm.SearchMode);
        Assert.Equal(listed, vm.Entries.Count);
    }

    [Fact]
    public async Task Refresh_shows_changes_and_a_session_the_server_forgot_signs_out()
    {
        var vm = await SignedInAsync();
        var name = Guid.NewGuid() + ".txt";
        await UploadAsync(await server.SignedInClientAsync(), name, "new");
        await RunAsync(vm, vm.RefreshCommand);
        Assert.Contains(vm.Entries, e => e.Name == name);

        // A restart forgets every session and file, so the view model's cookie now draws a 401.
        await server.RestartAsync();
        await RunAsync(vm, vm.RefreshCommand);
        Assert.False(vm.IsAuthenticated);
        Assert.Equal("Session expired — please sign in again.", vm.Error);
        Assert.Empty(vm.Entries);
    }

    [Fact]
    public async Task Sign_out_forgets_the_session_and_the_list()
    {
        var vm = await SignedInAsync();
        Assert.NotNull(_store.Load());
        // Run without RunAsync, since sign-out must be complete when Execute returns.
        vm.LogoutCommand.Execute(null);
        Assert.False(vm.IsAuthenticated);
        Assert.Null(_store.Load());
        Assert.Empty(vm.Entries);
        Assert.Empty(vm.Breadcrumbs);
    }

    [Fact]
    public async Task Update_check_shows_a_newer_version_only()
    {
        var vm = new MainViewModel();
        await vm.InitializeAsync();
        // The check runs in the background after start; this waits up to about five seconds for
        // it.
        for (var i = 0; !vm.HasUpdate && i < 500; i++) await Task.Delay(10);
        Assert.Equal("Update available: v" + server.Config["LatestVersion"], vm.UpdateText);
        var same = await new UpdateService(SuiteApps.Drive, server.Config["LatestVersion"]!).CheckAsync();
        // An equal version is not newer, so Available is false; the ! assumes the server answered,
        // since CheckAsync gives null on any failure.
        Assert.False(same!.Available);
    }

    [Fact]
    public async Task Refused_calls_throw_ApiException_with_the_status()
    {
        var api = new ApiClient(SuiteApps.Drive);
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.GetJsonAsync("/api/me"));
        Assert.Equal(("HTTP 401", true), (refused.Message, refused.IsAuth));
        api = await server.SignedInClientAsync();
        // The session is valid but the folder id is unknown, so the answer is 404 and IsAuth is
        // false.
        refused = await Assert.ThrowsAsync<ApiException>(() => api.GetJsonAsync("/api/drive?folder_id=none"));
        Assert.Equal(("HTTP 404", false), (refused.Message, refused.IsAuth));
    }
}
