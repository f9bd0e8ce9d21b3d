namespace FiniteSuite.Core;

public static class SuiteApps
{
    // FINITESUITE_URL points the apps at another server, for example a stand-in.
    public static AppDescriptor Drive { get; } = new("drive", "FiniteDrive",
        Environment.GetEnvironmentVariable("FINITESUITE_URL") ?? "http://localhost:5080");
}
