/*
 * Transcribes one utterance at a time with an in-process Whisper.net model. InitializeAsync builds
 * a processor whose segment callback appends each kept segment to a shared builder and raises
 * OnPartialTranscription with the text so far. FeedAudio converts 16-bit PCM to floats and buffers
 * them. CompleteUtterance runs the whole buffer through the processor, then raises
 * OnFinalTranscription. Reset must run between utterances, because nothing else clears the buffer
 * or the text.
 */
using System.Text;
using CyvaZa.Core.Config;
using Whisper.net;

namespace CyvaZa.Voice.Stt;

public sealed class WhisperNetTranscriber : ISttBackend, IAsyncDisposable
{
  private readonly string _model_name;
  private WhisperFactory? _factory;
  private WhisperProcessor? _processor;
  /// <summary>
  /// This buffer is accessed without _lock, so calls to FeedAudio, CompleteUtterance and Reset must
  /// not overlap.
  /// </summary>
  private readonly List<float> _audio_buffer = [];
  private readonly StringBuilder _accumulated_text = new();
  /// <summary>
  /// Guards _accumulated_text, which the segment callback writes during Process while
  /// CompleteUtterance reads it and Reset clears it.
  /// </summary>
  private readonly object _lock = new();

  public event Action<string>? OnPartialTranscription;
  public event Action<string>? OnFinalTranscription;

  public WhisperNetTranscriber(string model_name)
  {
    _model_name = model_name;
  }

  public Task InitializeAsync(CancellationToken ct)
  {
    string model_path = ResolveModelPath(_model_name);
    VoiceLog.Write("WhisperNet", $"Loading model: {model_path}");

    _factory = WhisperFactory.FromPath(model_path);
    _processor = _factory.CreateBuilder()
      .WithLanguageDetection()
      .WithThreads(4)
      .WithSegmentEventHandler(segment =>
      {
        string text = segment.Text.Trim();
        if (string.IsNullOrEmpty(text) || IsHallucination(text))
          return;

        string partial;
        lock (_lock)
        {
          _accumulated_text.Append(text);
          // For example, segments "Hello" and "world" leave "Hello world ", and the Trim on read
          // drops the trailing space.
          _accumulated_text.Append(' ');
          // Taken under the lock, so a concurrent Reset cannot clear the builder mid-read.
          partial = _accumulated_text.ToString().Trim();
        }

        // The event is raised outside the lock, so handler code never runs while holding it.
        OnPartialTranscription?.Invoke(partial);
      })
      .Build();

    VoiceLog.Write("WhisperNet", "Model loaded, processor ready");
    // Loading is synchronous, so the returned task is already complete.
    return Task.CompletedTask;
  }

  public void FeedAudio(ReadOnlySpan<byte> pcm_chunk)
  {
    // An odd final byte is dropped, not kept for the next call.
    for (int i = 0; i + 1 < pcm_chunk.Length; i += 2)
    {
      short sample = (short)(pcm_chunk[i] | (pcm_chunk[i + 1] << 8));
      _audio_buffer.Add(sample / 32768f);
    }
  }

  public void CompleteUtterance()
  {
    if (_processor is null || _audio_buffer.Count == 0)
    {
      // Without InitializeAsync or any audio, an empty final is still raised so listeners get a
      // result.
      OnFinalTranscription?.Invoke(string.Empty);
      return;
    }

    float[] samples = _audio_buffer.ToArray();

    try
    {
      // Process runs synchronously and fires the segment callback before returning.
      _processor.Process(samples.AsSpan());
    }
    catch (Exception ex)
    {
      // Errors are only logged. The final event still carries the segments gathered before the
      // failure.
      VoiceLog.Write("WhisperNet", $"Process error: {ex.Message}");
    }

    string final_text;
    lock (_lock)
    {
      final_text = _accumulated_text.ToString().Trim();
    }

    OnFinalTranscription?.Invoke(final_text);
  }

  public void Reset()
  {
    _audio_buffer.Clear();
    lock (_lock)
      _accumulated_text.Clear();
  }

  /// <summary>Filter out whisper non-speech annotations.</summary>
  private static bool IsHallucination(string text)
  {
    if (text.StartsWith('[') && text.EndsWith(']')) return true;
    if (text.StartsWith('(') && text.EndsWith(')')) return true;
    if (text == "." || text == "..") return true;
    string lower = text.ToLowerInvariant();
    if (lower.Contains("thank you for watching")) return true;
    if (lower.Contains("thanks for watching")) return true;
    if (lower.Contains("subscribe")) return true;
    return false;
  }

  private static string ResolveModelPath(string model_name)
  {
    if (Path.IsPathRooted(model_name) && File.Exists(model_name))
      return model_name;

    string[] search_locations = [
      ConfigPaths.WhisperModelsDir,
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "whisper-cpp"),
      "/opt/homebrew/share/whisper.cpp/models",
      "/usr/local/share/whisper-cpp/models",
    ];

    foreach (string dir in search_locations)
    {
      string candidate = Path.Combine(dir, model_name);
      if (File.Exists(candidate))
        return candidate;
    }

    throw new VoiceException($"Whisper model '{model_name}' not found. Run: cyvaza --setup-voice");
  }

  public async ValueTask DisposeAsync()
  {
    // The processor is disposed before the factory it was built from.
    if (_processor is not null)
      await _processor.DisposeAsync();

    _factory?.Dispose();
  }
}
