namespace CyvaZa.Voice.Protocol;

/// <summary>
/// Payload for the <see cref="JsonRpcMethodNames.ActivityChanged"/> notification.
/// </summary>
/// <param name="Activity">"idle" | "listening" | "speaking" | "processing"</param>
public sealed record ActivityChangedNotification(string Activity);
