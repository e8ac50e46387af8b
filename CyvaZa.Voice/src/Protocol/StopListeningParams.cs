/*
 * Normalize defaults to true, so callers that pass only ClientId get Normalize set.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record StopListeningParams(string ClientId, bool Normalize = true);
