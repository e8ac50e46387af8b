namespace CyvaZa.Voice.Protocol;

/// <summary>
/// Payload for the <see cref="JsonRpcMethodNames.VoiceError"/> notification.
/// </summary>
/// <param name="Message">Human-readable error description.</param>
public sealed record VoiceErrorNotification(string Message);
