namespace CyvaZa.Voice.Protocol;

/// <summary>
/// Request payload for the <see cref="JsonRpcMethodNames.Shutdown"/> request.
/// </summary>
/// <param name="Reason">Optional human-readable reason for the shutdown.</param>
public sealed record ShutdownParams(string? Reason = null);
