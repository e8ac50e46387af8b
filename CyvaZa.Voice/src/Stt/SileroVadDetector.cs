/*
 * Detects speech start and end in 16 kHz mono audio. It runs fixed 512-sample windows through an
 * ONNX voice activity model and smooths the per-window probabilities. Initialize must run first;
 * until it succeeds, ProcessChunk and ProcessPcmChunk do nothing. Each window goes through
 * RunInference, and its probability goes to UpdateState. The recurrent state in _h and _c carries
 * across windows and calls until Reset zeroes it.
 */
using System.Buffers;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using CyvaZa.Core.Config;

namespace CyvaZa.Voice.Stt;

/// <summary>
/// Runs Silero VAD ONNX model directly for voice activity detection.
/// Processes 16kHz mono PCM audio in 32ms chunks (512 samples).
/// </summary>
public sealed class SileroVadDetector : IDisposable
{
  private InferenceSession? _session;
  /// <summary>
  /// Recurrent model state of 2×1×64 = 128 floats. It starts at zero, is fed in before each window
  /// and is overwritten by the model's outputs after it.
  /// </summary>
  private float[] _h = new float[2 * 1 * 64];
  private float[] _c = new float[2 * 1 * 64];

  private const int SampleRate = 16000;
  private const int WindowSizeSamples = 512; // 32ms at 16kHz
  private const float SpeechThreshold = 0.5f;
  /// <summary>
  /// This threshold sits below SpeechThreshold to give hysteresis. While speaking, a probability
  /// from 0.35 up to 0.5 counts as neither silence nor speech and only resets the silence count.
  /// </summary>
  private const float SilenceThreshold = 0.35f;
  private const int MinSilenceMs = 500;
  private const int MinSpeechMs = 250;

  private bool _is_speaking;
  private int _silence_samples;
  private int _speech_samples;

  public event Action? OnSpeechStart;
  public event Action? OnSpeechEnd;

  public bool IsSpeaking => _is_speaking;

  public void Initialize()
  {
    // Throws VoiceException when no model file exists, which leaves _session null.
    string model_path = ResolveModelPath();
    VoiceLog.Write("SileroVAD", $"Loading model: {model_path}");
    _session = new InferenceSession(model_path);
    VoiceLog.Write("SileroVAD", "Model loaded");
  }

  /// <summary>
  /// Process a chunk of float samples (normalized -1.0 to 1.0).
  /// </summary>
  public void ProcessChunk(ReadOnlySpan<float> audio_samples)
  {
    if (_session == null)
      return;

    // Only whole windows are processed. For example, 1000 samples give one window, and the last
    // 488 samples are dropped rather than kept for the next call.
    for (int offset = 0; offset + WindowSizeSamples <= audio_samples.Length; offset += WindowSizeSamples)
    {
      ReadOnlySpan<float> window = audio_samples.Slice(offset, WindowSizeSamples);
      float probability = RunInference(window);
      UpdateState(probability);
    }
  }

  /// <summary>
  /// Process raw 16kHz 16-bit mono PCM bytes.
  /// </summary>
  public void ProcessPcmChunk(ReadOnlySpan<byte> pcm_bytes)
  {
    // An odd trailing byte is ignored. Samples are little-endian, and the cast to short restores
    // the sign.
    int sample_count = pcm_bytes.Length / 2;
    float[] samples = new float[sample_count];
    for (int i = 0; i < sample_count; i++)
    {
      short s = (short)(pcm_bytes[i * 2] | (pcm_bytes[i * 2 + 1] << 8));
      samples[i] = s / 32768f;
    }

    ProcessChunk(samples.AsSpan());
  }

  public void Reset()
  {
    // Zeroing the state makes the next window start fresh. Reset raises no OnSpeechEnd even if
    // speech was in progress.
    Array.Clear(_h);
    Array.Clear(_c);
    _is_speaking = false;
    _silence_samples = 0;
    _speech_samples = 0;
  }

  private float RunInference(ReadOnlySpan<float> window)
  {
    // Create input tensor [1, 512]
    var input = new DenseTensor<float>(new[] { 1, WindowSizeSamples });
    for (int i = 0; i < WindowSizeSamples; i++)
      input[0, i] = window[i];

    // Sample rate tensor [1]
    var sr_tensor = new DenseTensor<long>(new[] { 1 });
    sr_tensor[0] = SampleRate;

    // Hidden states [2, 1, 64] each
    var h_tensor = new DenseTensor<float>(new[] { 2, 1, 64 });
    var c_tensor = new DenseTensor<float>(new[] { 2, 1, 64 });
    for (int i = 0; i < 2 * 1 * 64; i++)
    {
      h_tensor.Buffer.Span[i] = _h[i];
      c_tensor.Buffer.Span[i] = _c[i];
    }

    var inputs = new List<NamedOnnxValue>
    {
      NamedOnnxValue.CreateFromTensor("input", input),
      NamedOnnxValue.CreateFromTensor("sr", sr_tensor),
      NamedOnnxValue.CreateFromTensor("h", h_tensor),
      NamedOnnxValue.CreateFromTensor("c", c_tensor),
    };

    using var results = _session!.Run(inputs);
    // Outputs are read by position: the probability first, then the new h, then the new c.
    var output = results.ToArray();

    float probability = output[0].AsTensor<float>()[0];
    var out_h = output[1].AsTensor<float>();
    var out_c = output[2].AsTensor<float>();

    // Store updated hidden states
    for (int i = 0; i < 2 * 1 * 64; i++)
    {
      _h[i] = out_h.GetValue(i);
      _c[i] = out_c.GetValue(i);
    }

    return probability;
  }

  private void UpdateState(float probability)
  {
    if (!_is_speaking)
    {
      if (probability >= SpeechThreshold)
      {
        _speech_samples += WindowSizeSamples;
        _silence_samples = 0;

        // Each qualifying window adds 32 ms (512×1000/16000), so speech starts on the 8th
        // consecutive window, at 256 ms. Any window below 0.5 resets the count.
        int speech_ms = (_speech_samples * 1000) / SampleRate;
        if (speech_ms >= MinSpeechMs)
        {
          _is_speaking = true;
          _speech_samples = 0;
          OnSpeechStart?.Invoke();
        }
      }
      else
      {
        _speech_samples = 0;
      }
    }
    else
    {
      if (probability < SilenceThreshold)
      {
        _silence_samples += WindowSizeSamples;

        // Speech ends on the 16th consecutive window below 0.35, at 512 ms.
        int silence_ms = (_silence_samples * 1000) / SampleRate;
        if (silence_ms >= MinSilenceMs)
        {
          _is_speaking = false;
          _silence_samples = 0;
          OnSpeechEnd?.Invoke();
        }
      }
      else
      {
        _silence_samples = 0;
      }
    }
  }

  private static string ResolveModelPath()
  {
    // The first existing file wins, with VadModelsDir checked before VoiceModelsDir.
    string[] search_locations = [
      Path.Combine(ConfigPaths.VadModelsDir, "silero_vad.onnx"),
      Path.Combine(ConfigPaths.VoiceModelsDir, "silero_vad.onnx"),
    ];

    foreach (string path in search_locations)
    {
      if (File.Exists(path))
        return path;
    }

    throw new VoiceException("Silero VAD model not found. Run: cyvaza --setup-voice");
  }

  public void Dispose()
  {
    _session?.Dispose();
  }
}
