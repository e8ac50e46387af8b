/*
 * Carries the client identifier, plus an optional display name, for connecting.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record ConnectParams(
    string ClientId,
    string? ClientName = null);
