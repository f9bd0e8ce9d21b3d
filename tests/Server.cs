using FiniteDriveServer;
using FiniteSuite.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

namespace FiniteDrive.Tests;

/// <summary>
/// The server stand-in in this process on a free loopback port. The app reads FINITESUITE_URL once, so
/// the server starts before any test touches the app, and a restart keeps the address.
/// </summary>
public sealed class Server : IAsyncLifetime
{
    private WebApplication _app = null!;

    public string Url { get; private set; } = "http://127.0.0.1:0";
    public IConfiguration Config => _app.Configuration;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        await RestartAsync();
        Environment.SetEnvironmentVariable("FINITESUITE_URL", Url);
    }

    /// <summary>Starts it afresh: no sessions, no files.</summary>
    public async Task RestartAsync()
    {
        if (_app is not null) await _app.StopAsync();
        _app = DriveServer.Build(["--urls", Url]);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public Task DisposeAsync() => _app.StopAsync();

    /// <summary>A client of its own, signed in, for what the app does behind a dialog.</summary>
    public async Task<ApiClient> SignedInClientAsync()
    {
        var api = new ApiClient(SuiteApps.Drive);
        await api.PostJsonAsync("/api/auth/login", new { username = Config["Email"], password = Config["Password"] });
        return api;
    }
}

[CollectionDefinition(nameof(Server))]
public sealed class ServerCollection : ICollectionFixture<Server>;
