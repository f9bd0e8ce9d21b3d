using System.IO;

namespace FiniteSuite.Core;

/// <summary>Keeps an app's session token in a file under the user's application data.</summary>
public sealed class SessionStore
{
    private readonly string _file;

    public SessionStore(string appId) =>
        _file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FiniteSuite", appId, "session");

    public string? Load() => File.Exists(_file) ? File.ReadAllText(_file) : null;

    public void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, token);
    }

    public void Clear() => File.Delete(_file);
}
