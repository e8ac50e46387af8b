/*
 * Immutable record carrying only a client id string, compared by value.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record CancelListeningParams(string ClientId);
