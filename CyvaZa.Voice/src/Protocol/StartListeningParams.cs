/*
 * Immutable record carrying only the ClientId for starting listening.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record StartListeningParams(string ClientId);
