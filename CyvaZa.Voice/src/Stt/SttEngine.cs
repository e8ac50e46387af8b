/*
 * Drives a speech-to-text session on top of WhisperStreamRunner, keeping the shared VoiceState
 * activity in step and turning the transcript into events. StartStreaming moves Idle to Recording,
 * attaches HandleTextUpdated and starts the runner, whose growing transcript is forwarded through
 * OnStreamingText. StopAndNormalizeAsync ends the run, cleans the text through SttNormalizer's
 * chat request and raises OnFinalText. ForceStop delivers the raw text and Cancel discards it.
 * Each stopping path, including an unexpected process exit, returns the activity to Idle.
 */
using CyvaZa.Core.Providers;
using CyvaZa.Core.Config;
using Microsoft.Extensions.AI;

namespace CyvaZa.Voice.Stt;

public sealed class SttEngine : IDisposable
{
  private readonly WhisperStreamRunner _runner = new();
  private readonly SttNormalizer _normalizer;
  private readonly VoiceConfig _config;
  private readonly VoiceState _state;

  public event Action<string>? OnStreamingText;
  public event Action<string>? OnFinalText;
  public event Action<string>? OnError;

  public SttEngine(VoiceConfig config, VoiceState state, IChatClientFactory client_factory)
  {
    _config = config;
    _state = state;
    _normalizer = new SttNormalizer(client_factory, config.SttNormalizationModel);

    // Registered once for the engine's lifetime. It fires only when the process ends while the
    // runner still counts itself running, so exits caused by Stop never reach it.
    _runner.OnProcessExited += () =>
    {
      VoiceLog.Write("SttEngine", "Process exited unexpectedly, resetting to Idle");
      _runner.OnTextUpdated -= HandleTextUpdated;
      _state.SetActivity(VoiceActivity.Idle);
      OnError?.Invoke("Recording stopped — whisper-stream process exited");
    };
  }

  public void StartStreaming()
  {
    VoiceLog.Write("SttEngine", $"StartStreaming called, current activity: {_state.Activity}");
    // A call while Recording or Normalizing is ignored without an error event.
    if (_state.Activity != VoiceActivity.Idle)
    {
      VoiceLog.Write("SttEngine", "Not idle, ignoring start");
      return;
    }

    try
    {
      string model_path = ResolveModelPath(_config.SttModel);
      VoiceLog.Write("SttEngine", $"Model path: {model_path}");

      // Removing the handler first keeps exactly one subscription. Removing a handler that is not
      // attached does nothing.
      _runner.OnTextUpdated -= HandleTextUpdated;
      _runner.OnTextUpdated += HandleTextUpdated;

      // Recording is set before the runner starts, so if Start throws, the catches below restore
      // Idle.
      _state.SetActivity(VoiceActivity.Recording);
      VoiceLog.Write("SttEngine", "State set to Recording, calling runner.Start");
      // No outside token is passed, so the process runs until Stop cancels the runner's own token
      // source.
      _runner.Start(model_path, CancellationToken.None);
      VoiceLog.Write("SttEngine", "runner.Start returned");
    }
    catch (VoiceException ex)
    {
      VoiceLog.Write("SttEngine", $"StartStreaming error: {ex.Message}");
      _state.SetActivity(VoiceActivity.Idle);
      OnError?.Invoke(ex.Message);
    }
    catch (Exception ex)
    {
      VoiceLog.Write("SttEngine", $"StartStreaming unexpected error: {ex}");
      _state.SetActivity(VoiceActivity.Idle);
      OnError?.Invoke(ex.Message);
    }
  }

  public async Task StopAndNormalizeAsync()
  {
    VoiceLog.Write("SttEngine", "StopAndNormalizeAsync called");
    // Detaching before Stop keeps late streaming updates from arriving after the final text. Stop
    // can block for up to two seconds while it waits for the process to wind down.
    _runner.OnTextUpdated -= HandleTextUpdated;
    string raw_text = _runner.Stop();
    VoiceLog.Write("SttEngine", $"Runner stopped, raw text: '{raw_text}'");

    // With no speech, the engine returns to Idle without raising OnFinalText.
    if (string.IsNullOrWhiteSpace(raw_text))
    {
      VoiceLog.Write("SttEngine", "No text, returning to idle");
      _state.SetActivity(VoiceActivity.Idle);
      return;
    }

    try
    {
      _state.SetActivity(VoiceActivity.Normalizing);
      VoiceLog.Write("SttEngine", "Normalizing...");
      string normalized = await _normalizer.NormalizeAsync(raw_text);
      VoiceLog.Write("SttEngine", $"Normalized: '{normalized}'");
      // Idle is set before OnFinalText, so handlers already see an idle engine and may start a new
      // recording.
      _state.SetActivity(VoiceActivity.Idle);
      OnFinalText?.Invoke(normalized);
    }
    catch (Exception ex)
    {
      // NormalizeAsync catches failures of the chat request itself, so errors land here mainly
      // from creating the client. The raw text is still delivered after OnError.
      VoiceLog.Write("SttEngine", $"Normalization error: {ex.Message}");
      _state.SetActivity(VoiceActivity.Idle);
      OnError?.Invoke($"Normalization failed: {ex.Message}");
      OnFinalText?.Invoke(raw_text);
    }
  }

  public void Cancel()
  {
    VoiceLog.Write("SttEngine", "Cancel called");
    _runner.OnTextUpdated -= HandleTextUpdated;
    _runner.Stop();
    _state.SetActivity(VoiceActivity.Idle);
  }

  /// <summary>
  /// Immediately stop whisper and return accumulated text. No normalization.
  /// Used for submit-while-recording path.
  /// </summary>
  public void ForceStop()
  {
    VoiceLog.Write("SttEngine", $"ForceStop called, current activity: {_state.Activity}");
    _runner.OnTextUpdated -= HandleTextUpdated;
    string raw_text = _runner.Stop();
    VoiceLog.Write("SttEngine", $"ForceStop: runner stopped, raw text length: {raw_text.Length}");
    _state.SetActivity(VoiceActivity.Idle);

    // Unlike StopAndNormalizeAsync, this skips normalization, and the engine is already Idle when
    // OnFinalText fires.
    if (!string.IsNullOrWhiteSpace(raw_text))
      OnFinalText?.Invoke(raw_text);
  }

  private void HandleTextUpdated(string text)
  {
    // Runs on the runner's reader thread. The text is the whole transcript so far, not just the
    // newest words.
    VoiceLog.Write("SttEngine", $"HandleTextUpdated: '{text}', invoking OnStreamingText ({OnStreamingText?.GetInvocationList().Length ?? 0} handlers)");
    OnStreamingText?.Invoke(text);
  }

  private static string ResolveModelPath(string model_name)
  {
    // A rooted path that does not exist falls through. Path.Combine then returns it unchanged for
    // every directory, so it ends in the exception.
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

  public void Dispose()
  {
    _runner.Dispose();
  }
}

/// <summary>
/// Cleans a raw transcript with one chat request. It returns the raw text unchanged when the
/// request fails or the reply looks like anything other than cleaned text.
/// </summary>
internal sealed class SttNormalizer
{
  private IChatClientFactory? _client_factory;
  private string? _normalization_model_id;

  public SttNormalizer(IChatClientFactory? client_factory, string? model_id)
  {
    _client_factory = client_factory;
    _normalization_model_id = model_id;
  }

  // RULE: Return ONLY the cleaned text. No prefixes. No quotes. No explanation. No questions.
  // NEVER ask the user for more information. NEVER refuse to clean.
  // Even garbled input should be returned as-is rather than asking for clarification.
  private const string SystemPrompt =
    "You clean up speech-to-text output. You receive raw STT text and return ONLY the cleaned version.\r\n" +
    "\r\n" +
    "RULES — follow ALL of them strictly:\r\n" +
    "- NEVER refuse. NEVER ask questions. NEVER explain. NEVER add commentary.\r\n" +
    "- Return ONLY the cleaned text. Nothing else. No prefixes, no quotes.\r\n" +
    "- KEEP THE ORIGINAL LANGUAGE. If the input is German, return German. If English, return English.\r\n" +
    "  If mixed, keep the mix. Never translate.\r\n" +
    "- If the input is not about coding, clean it up anyway. You are a text cleaner, not a judge.\r\n" +
    "- Fix common STT errors for programming terms (in any language):\r\n" +
    "  \"Jason\"→\"JSON\", \"bullion\"/\"boolean\"→\"boolean\", \"see sharp\"→\"C#\",\r\n" +
    "  \"type script\"→\"TypeScript\", \"java script\"→\"JavaScript\", \"sequel\"→\"SQL\",\r\n" +
    "  \"post gress\"→\"Postgres\", \"reddis\"→\"Redis\", \"kube CTL\"→\"kubectl\",\r\n" +
    "  \"a sink\"→\"async\", \"sink\"→\"sync\" (in programming context),\r\n" +
    "  \"A P I\"→\"API\", \"U R L\"→\"URL\", \"get\"→\"Git\" (version control context)\r\n" +
    "- Remove filler words in any language: \"um\", \"uh\", \"like\" (filler), \"you know\",\r\n" +
    "  \"basically\", \"I mean\", \"also\" (German filler), \"halt\", \"sozusagen\", \"quasi\"\r\n" +
    "- Fix punctuation and capitalization\r\n" +
    "- Preserve the speaker's meaning and language exactly";

  internal async Task<string> NormalizeAsync(string raw_transcription, string? session_context = null, CancellationToken ct = default)
  {
    // Client creation sits outside the try below, so its exceptions reach the caller instead of
    // yielding the raw text.
    var client = _client_factory!.Create(_normalization_model_id!);

    // For example, the raw text "um the jason file" with no context gives "Clean this: um the
    // jason file".
    string user_prompt = session_context is not null
      ? $"Context: {session_context}\n\nClean this: {raw_transcription}"
      : $"Clean this: {raw_transcription}";

    List<ChatMessage> messages =
    [
      new(ChatRole.System, SystemPrompt),
      new(ChatRole.User, user_prompt),
    ];

    ChatOptions options = new()
    {
      MaxOutputTokens = 2048,
    };

    try
    {
      var response = await client.GetResponseAsync(messages, options, ct);
      string? result = response.Text?.Trim();

      // Validate: reject empty, refusals, or suspiciously long responses
      if (string.IsNullOrWhiteSpace(result))
      {
        VoiceLog.Write("Normalizer", "Empty response, returning raw");
        return raw_transcription;
      }

      // Reject if the response is much longer than input (likely a refusal/explanation)
      if (result.Length > raw_transcription.Length * 3)
      {
        // For example, a 20-character input allows at most 60 characters back, and a 2-character
        // input only 6.
        VoiceLog.Write("Normalizer", $"Response too long ({result.Length} vs {raw_transcription.Length}), likely refusal — returning raw");
        return raw_transcription;
      }

      // Reject known refusal phrases
      if (result.Contains("Could you please") ||
          result.Contains("I'm ready to help") ||
          result.Contains("provide") && result.Contains("context") ||
          result.Contains("I appreciate") ||
          result.Contains("I don't understand"))
      {
        // The checks are case-sensitive. Because && binds tighter than ||, "provide" triggers only
        // together with "context".
        VoiceLog.Write("Normalizer", "Detected refusal/question in response, returning raw");
        return raw_transcription;
      }

      return result;
    }
    catch (Exception ex)
    {
      VoiceLog.Write("Normalizer", $"Error: {ex.Message}, returning raw");
      // Any failure, including cancellation through ct, yields the raw text rather than an
      // exception.
      return raw_transcription;
    }
  }
}
