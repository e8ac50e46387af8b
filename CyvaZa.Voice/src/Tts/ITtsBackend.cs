namespace CyvaZa.Voice.Tts;

/// <summary>
/// Interface for Text-to-Speech backends.
/// </summary>
public interface ITtsBackend : IAsyncDisposable
{
    /// <summary>
    /// Initializes the TTS backend.
    /// </summary>
    Task InitializeAsync(CancellationToken ct);

    /// <summary>
    /// Synthesizes text to speech and outputs audio.
    /// </summary>
    /// <param name="text">Text to synthesize.</param>
    /// <param name="ct">Cancellation token.</param>
    Task SynthesizeAndPlayAsync(string text, CancellationToken ct);

    /// <summary>
    /// Stops current playback.
    /// </summary>
    void StopPlayback();
}
