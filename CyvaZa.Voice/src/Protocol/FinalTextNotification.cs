namespace CyvaZa.Voice.Protocol;

/// <summary>
/// Payload for the <see cref="JsonRpcMethodNames.FinalText"/> notification.
/// </summary>
/// <param name="Text">Final transcribed text from the end of an utterance.</param>
public sealed record FinalTextNotification(string Text);
