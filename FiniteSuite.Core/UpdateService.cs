namespace FiniteSuite.Core;

/// <summary>Asks the app's server for the newest version of the app.</summary>
public sealed class UpdateService(AppDescriptor app, string currentVersion)
{
    private readonly ApiClient _api = new(app);

    /// <summary>Null when the server cannot be asked or answers something unreadable.</summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            var j = await _api.GetJsonAsync("/api/updates/" + Uri.EscapeDataString(app.Id));
            var latest = j.GetProperty("version").GetString()!;
            return new UpdateInfo(Version.Parse(latest) > Version.Parse(currentVersion), latest);
        }
        catch (Exception) { return null; }
    }
}
