namespace CyvaZa.Voice.Stt;

/// <summary>
/// Interface for Speech-to-Text backends.
/// </summary>
public interface ISttBackend : IAsyncDisposable
{
    /// <summary>
    /// Initializes the STT backend.
    /// </summary>
    Task InitializeAsync(CancellationToken ct);

    /// <summary>
    /// Feeds audio data for processing.
    /// </summary>
    /// <param name="pcmChunk">PCM audio data (16kHz mono, 16-bit).</param>
    void FeedAudio(ReadOnlySpan<byte> pcmChunk);

    /// <summary>
    /// Event raised when a partial (streaming) transcription is available.
    /// </summary>
    event Action<string>? OnPartialTranscription;

    /// <summary>
    /// Event raised when a final transcription is available.
    /// </summary>
    event Action<string>? OnFinalTranscription;

    /// <summary>
    /// Signals that the current utterance is complete.
    /// </summary>
    void CompleteUtterance();

    /// <summary>
    /// Resets the backend for a new utterance.
    /// </summary>
    void Reset();
}
