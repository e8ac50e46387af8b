namespace CyvaZa.Core.Config
{
    /// <summary>
    /// Configuration for the embedded voice subsystem (STT + TTS).
    /// </summary>
    public sealed class VoiceConfig
    {
        /// <summary>
        /// STT and TTS are switched independently; both are on by default.
        /// </summary>
        public bool SttEnabled { get; init; } = true;

        /// <summary>
        /// Whisper model filename under the voice/models directory.
        /// </summary>
        public string SttModel { get; init; } = "ggml-large-v3-turbo-q5_0.bin";

        /// <summary>
        /// Transcription timeout in milliseconds before the operation is cancelled.
        /// </summary>
        public int SttTimeoutMs { get; init; } = 60_000;

        /// <summary>
        /// Specific microphone device identifier to use, or null for default.
        /// </summary>
        public string? SttMicDevice { get; init; }

        /// <summary>
        /// LLM model reference for STT post-normalization. Null falls back to the default model.
        /// </summary>
        public string? SttNormalizationModel { get; init; } = null;

        public bool TtsEnabled { get; init; } = true;

        /// <summary>
        /// When true, the TTS engine auto-speaks qualifying response text without
        /// requiring an explicit Speak tool call by the agent.
        /// </summary>
        public bool TtsAutoMode { get; init; } = false;

        /// <summary>
        /// Piper voice model filename under the voice/models directory.
        /// </summary>
        public string TtsVoice { get; init; } = "en_GB-cori-high.onnx";

        /// <summary>
        /// Output sample rate in Hz; 22,050 is half of 44,100.
        /// </summary>
        public int TtsSampleRate { get; init; } = 22_050;

        /// <summary>
        /// LLM model reference for TTS pre-normalization. Null falls back to the default model.
        /// </summary>
        public string? TtsNormalizationModel { get; init; } = null;

        /// <summary>
        /// STT backend: "whisper-net" (direct binding) or "whisper-cpp" (CLI stdin/stdout).
        /// </summary>
        public string SttBackend { get; init; } = "whisper-net";

        /// <summary>
        /// TTS backend: "piper" is the only supported backend.
        /// </summary>
        public string TtsBackend { get; init; } = "piper";

        /// <summary>
        /// When true, the STT capture uses Voice Activity Detection to automatically
        /// stop recording after silence rather than relying on Enter key detection.
        /// </summary>
        public bool VadEnabled { get; init; } = true;

        /// <summary>
        /// Milliseconds to wait between voice daemon restarts when the process exits
        /// unexpectedly. Prevents rapid restart loops during development.
        /// </summary>
        public int DaemonGracePeriodMs { get; init; } = 5_000;

        /// <summary>
        /// When true, STT transcripts are normalized through an LLM call before submission.
        /// </summary>
        public bool SttNormalizationEnabled { get; init; } = true;

        /// <summary>
        /// When true, TTS streams audio as each sentence is generated instead of
        /// buffering the entire response. Reduces perceived latency.
        /// </summary>
        public bool TtsStreaming { get; init; } = true;

        /// <summary>
        /// Returns a new instance and leaves this one unchanged. Only the two normalization models
        /// change: a null one takes default_model, a set one is kept. With SttNormalizationModel
        /// "x", TtsNormalizationModel null and default_model "m", the result holds "x" and "m".
        /// Every other value is copied as is.
        /// </summary>
        public VoiceConfig ResolveDefaults(string default_model)
        {
            // Every init property must be listed here. One added to the class but not here
            // silently reverts to its initializer default in the resolved copy.
            return new VoiceConfig
            {
                SttEnabled = SttEnabled,
                SttModel = SttModel,
                SttMicDevice = SttMicDevice,
                SttTimeoutMs = SttTimeoutMs,
                SttNormalizationModel = SttNormalizationModel ?? default_model,
                TtsEnabled = TtsEnabled,
                TtsAutoMode = TtsAutoMode,
                TtsVoice = TtsVoice,
                TtsSampleRate = TtsSampleRate,
                TtsNormalizationModel = TtsNormalizationModel ?? default_model,
                SttBackend = SttBackend,
                TtsBackend = TtsBackend,
                VadEnabled = VadEnabled,
                DaemonGracePeriodMs = DaemonGracePeriodMs,
                SttNormalizationEnabled = SttNormalizationEnabled,
                TtsStreaming = TtsStreaming,
            };
        }
    }
}
