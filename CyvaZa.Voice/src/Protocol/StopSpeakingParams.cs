/*
 * Immutable record carrying only the ClientId for stopping speaking.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record StopSpeakingParams(string ClientId);
