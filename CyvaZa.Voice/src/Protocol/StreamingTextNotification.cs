namespace CyvaZa.Voice.Protocol;

/// <summary>
/// Payload for the <see cref="JsonRpcMethodNames.StreamingText"/> notification.
/// </summary>
/// <param name="Text">Partial or final transcription text.</param>
/// <param name="IsPartial">Whether this is a partial (interim) result.</param>
public sealed record StreamingTextNotification(string Text, bool IsPartial);
