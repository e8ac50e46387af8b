namespace CyvaZa.Acp.Client;

/// <summary>
/// A tool context that knows its ACP session. Tools that call back into the client (fs/*,
/// terminal/*) need the session id to address it; without one they run their local fallback.
/// </summary>
public interface ISessionAware
{
    string SessionId { get; }
}
