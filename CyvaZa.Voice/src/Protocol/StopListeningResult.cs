/*
 * FinalText is nullable, so a result can carry no text at all.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record StopListeningResult(string? FinalText);
