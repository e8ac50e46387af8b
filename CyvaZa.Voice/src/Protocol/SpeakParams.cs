/*
 * Immutable record pairing a client id and text with an IsAuto flag.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record SpeakParams(string ClientId, string Text, bool IsAuto);
