namespace FiniteSuite.Core;

/// <summary>Who a suite app is and which server it talks to.</summary>
public sealed record AppDescriptor(string Id, string Name, string ServerUrl);
