namespace CyvaZa.Voice.Protocol;

/// <summary>
/// Result payload for the <see cref="JsonRpcMethodNames.Status"/> request.
/// </summary>
/// <param name="ConnectedClients">Number of connected client subscribers.</param>
/// <param name="ClientIds">Connected client IDs.</param>
/// <param name="SttActive">Whether STT is currently running.</param>
/// <param name="TtsActive">Whether TTS is currently active or draining queued playback.</param>
/// <param name="SttBackend">Active STT backend name (e.g. "whisper-net" or "deepgram-proxy").</param>
/// <param name="TtsBackend">Active TTS backend name (e.g. "silero-onnx").</param>
/// <param name="CurrentActivity">Current voice activity label (idle, listening, speaking, processing).</param>
public sealed record DaemonStatusResult(
    int ConnectedClients,
    string[] ClientIds,
    bool SttActive,
    bool TtsActive,
    string SttBackend,
    string TtsBackend,
    string CurrentActivity);
