namespace FiniteSuite.Core;

/// <summary>A non-success answer from the server; the message is "HTTP &lt;status&gt;".</summary>
public sealed class ApiException(int status) : Exception($"HTTP {status}")
{
    public bool IsAuth { get; } = status == 401;
}
