namespace CyvaZa.Voice.Protocol;

/// <summary>
/// Payload for the <see cref="JsonRpcMethodNames.ActivityChanged"/> notification.
/// </summary>
/// <param name="Activity">A VoiceActivity name ("Idle", "Recording", "Speaking", …), parsed by name on the client.</param>
public sealed record ActivityChangedNotification(string Activity);
