namespace CyvaZa.Voice;

/// <summary>
/// A voice failure whose message is meant for the user (a missing tool or model, a failed run);
/// the engines catch it and report the message instead of crashing.
/// </summary>
public sealed class VoiceException(string message) : Exception(message);
