namespace CyvaZa.Voice.Protocol;

/// <summary>
/// Voice daemon state returned from connect.
/// </summary>
public record VoiceState(bool TtsAutoMode, string Activity);
