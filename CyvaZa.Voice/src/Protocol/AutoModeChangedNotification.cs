namespace CyvaZa.Voice.Protocol;

/// <summary>
/// Payload for the <see cref="JsonRpcMethodNames.AutoModeChanged"/> notification.
/// </summary>
/// <param name="Enabled">Whether auto mode is currently enabled.</param>
public sealed record AutoModeChangedNotification(bool Enabled);
