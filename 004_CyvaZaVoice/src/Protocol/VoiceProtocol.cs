namespace CyvaZa.Voice.Protocol;

// ========== Client -> Daemon Requests ==========

public record ConnectParams(string ClientId, string? ClientName);
/// <summary>
/// State carries the daemon's TTS auto mode and activity at connect time; the client currently
/// ignores it.
/// </summary>
public record ConnectResult(bool Success, VoiceState State);
public record DisconnectParams(string ClientId);
public record StartListeningParams(string ClientId);
/// <summary>
/// Normalize defaults to true; ForceStop sends false to skip cleanup of the transcript.
/// </summary>
public record StopListeningParams(string ClientId, bool Normalize = true);
public record StopListeningResult(string? FinalText);
public record CancelListeningParams(string ClientId);
public record SpeakParams(string ClientId, string Text, bool IsAuto = false);
public record StopSpeakingParams(string ClientId);
/// <summary>
/// Carries no ClientId, so the setting applies daemon-wide and the daemon announces the change back
/// through AutoModeChangedNotification.
/// </summary>
public record SetTtsAutoModeParams(bool Enabled);

// ========== Daemon -> Client Notifications ==========

public record StreamingTextNotification(string Text);
public record FinalTextNotification(string Text);
public record VoiceErrorNotification(string Message);
/// <summary>
/// Activity is sent as a string and parsed into VoiceActivity by name on the client.
/// </summary>
public record ActivityChangedNotification(string Activity);
public record AutoModeChangedNotification(bool Enabled);

/// <summary>
/// Voice daemon state returned from connect.
/// </summary>
public record VoiceState(bool TtsAutoMode, string Activity);
