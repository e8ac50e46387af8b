using System.Text;
using System.Text.RegularExpressions;

using CliWrap;

namespace CyvaZa.Voice.Stt;

/// <summary>
/// Runs whisper-stream as a subprocess that continuously captures from mic
/// and outputs transcription updates to stdout. Strips ANSI escape codes
/// and filters non-speech noise.
/// </summary>
internal sealed partial class WhisperStreamRunner : IDisposable
{
  /// <summary>
  /// _accumulated_text grows across reads; _latest_text is the snapshot returned by Stop. Both are
  /// written under _lock.
  /// </summary>
  private readonly StringBuilder _accumulated_text = new();
  private string _latest_text = "";
  private CancellationTokenSource? _process_cts;
  private Task? _process_task;
  private readonly object _lock = new();
  private volatile bool _running;

  public event Action<string>? OnTextUpdated;
  public event Action? OnProcessExited;

  public bool IsRunning => _running;

  public void Start(string model_path, CancellationToken ct)
  {
    Command command;
    CancellationTokenSource cts;

    lock (_lock)
    {
      // The running check and the setup below share the lock so two concurrent Starts cannot both
      // launch a process.
      if (_running)
      {
        VoiceLog.Write("Runner", "Start called but already running, ignoring");
        return;
      }

      _accumulated_text.Clear();
      _latest_text = "";

      string binary = ProcessHelper.ResolveBinary("whisper-stream");
      VoiceLog.Write("Runner", $"Resolved binary: {binary}");
      ProcessHelper.EnsureVoiceToolsInstalled("whisper-stream");

      cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
      _process_cts = cts;
      // Set before the process launches because ReadOutputLoop exits immediately while _running is
      // false.
      _running = true;

      // Use -l auto for language detection (supports German, English, etc.)
      command = Cli.Wrap(binary)
        .WithArguments(["-m", model_path,
          "-t", "4",
          "--step", "3000",
          "--length", "3000",
          "-l", "auto"])
        .WithValidation(CommandResultValidation.None)
        // A synchronous delegate would run on the caller's thread and hold Start until the
        // process exits, so the blocking reads get a thread of their own and Start returns.
        .WithStandardOutputPipe(PipeTarget.Create((stdout, _) => Task.Factory.StartNew(
          () => ReadOutputLoop(stdout), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)))
        .WithStandardErrorPipe(PipeTarget.ToDelegate(line =>
        {
          VoiceLog.Write("Whisper.stderr", line);
        }));

      VoiceLog.Write("Runner", $"Starting: {binary} -m \"{model_path}\" -t 4 --step 3000 --length 3000 -l auto");
    }

    try
    {
      var execution = command.ExecuteAsync(cts.Token);
      VoiceLog.Write("Runner", $"Process started, PID: {execution.ProcessId}");

      // Monitor for unexpected process exit (not triggered by cancellation)
      var monitor_task = execution.Task.ContinueWith(t =>
      {
        bool was_running;
        // Reading and clearing _running together decides whether this exit was unexpected; Stop
        // clears it first, so exits caused by Stop see false. A run whose Stop gave up waiting may
        // end after a new Start, so only the run that still owns _process_cts may clear the flag.
        lock (_lock)
        {
          was_running = _running && _process_cts == cts;
          if (was_running) _running = false;
        }

        if (t.IsFaulted && t.Exception?.InnerException is not OperationCanceledException)
          VoiceLog.Write("Runner", $"Process faulted: {t.Exception?.InnerException?.Message}");

        // Only fire if process was unexpectedly terminated while we were running
        if (was_running)
        {
          VoiceLog.Write("Runner", "Process exited unexpectedly while running");
          // Handler exceptions are caught so they do not fault the monitor task that Stop waits
          // on.
          try { OnProcessExited?.Invoke(); }
          catch (Exception ex) { VoiceLog.Write("Runner", $"OnProcessExited handler error: {ex.Message}"); }
        }
      }, TaskScheduler.Default);

      lock (_lock) { _process_task = monitor_task; }
      VoiceLog.Write("Runner", "Start completed");
    }
    catch (OperationCanceledException)
    {
      VoiceLog.Write("Runner", "Start cancelled during ExecuteAsync");
      Interlocked.Exchange(ref _process_cts, null)?.Dispose();
      // Clears the flag so a later Start is not refused as already running.
      _running = false;
    }
    catch (Exception ex)
    {
      VoiceLog.Write("Runner", $"Start failed: {ex.Message}");
      Interlocked.Exchange(ref _process_cts, null)?.Dispose();
      _running = false;
      throw;
    }
  }

  public string Stop()
  {
    VoiceLog.Write("Runner", "Stop called");
    lock (_lock)
    {
      // Set _running = false FIRST so ReadOutputLoop stops accumulating
      _running = false;
    }

    // Exchange hands the token source to only one caller, so concurrent Stop or Dispose calls
    // never cancel or dispose it twice.
    var cts = Interlocked.Exchange(ref _process_cts, null);
    if (cts is not null)
    {
      VoiceLog.Write("Runner", "Cancelling process");
      try { cts.Cancel(); }
      catch (Exception ex) { VoiceLog.Write("Runner", $"Cancel failed: {ex.Message}"); }
    }

    Task? task;
    lock (_lock) { task = _process_task; _process_task = null; }
    if (task is not null)
    {
      // Waits at most 2 seconds for the monitor task; a timeout or fault is ignored and the text
      // gathered so far is returned.
      try { task.Wait(2000); } catch { }
    }

    if (cts is not null)
    {
      try { cts.Dispose(); } catch { }
    }

    // Returns only what was accumulated before the stop; a read still in flight may add text after
    // this.
    string final_text = _latest_text.Trim();
    VoiceLog.Write("Runner", $"Stopped. Final text: '{final_text}'");
    return final_text;
  }

  private void ReadOutputLoop(Stream stdout_stream)
  {
    VoiceLog.Write("Reader", "ReadOutputLoop started (sync read on dedicated thread)");

    try
    {
      byte[] buffer = new byte[4096];
      char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
      Decoder decoder = Encoding.UTF8.GetDecoder();
      int total_reads = 0;

      // Checked only between reads; a blocking Read returns when the process ends or its output
      // closes.
      while (_running)
      {
        int bytesRead;
        try
        {
          bytesRead = stdout_stream.Read(buffer, 0, buffer.Length);
        }
        catch (Exception ex)
        {
          VoiceLog.Write("Reader", $"Read exception: {ex.Message}");
          break;
        }

        if (bytesRead == 0)
        {
          VoiceLog.Write("Reader", "Read returned 0, EOF");
          break;
        }

        total_reads++;
        // One decoder for all reads keeps the first bytes of a multibyte UTF-8 character split across
        // two reads until the rest arrives.
        string raw_chunk = new string(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
        VoiceLog.Write("Reader", $"Read #{total_reads}: {bytesRead} bytes, hex: {Convert.ToHexString(buffer, 0, Math.Min(100, bytesRead))}");

        // Strip ANSI escape sequences and terminal control codes
        string stripped = AnsiEscapePattern().Replace(raw_chunk, "");
        // Normalize carriage returns to newlines (STT uses \r for overwriting lines)
        stripped = stripped.Replace("\r", "\n");
        string[] segments = stripped.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        VoiceLog.Write("Reader", $"Segments after strip: {segments.Length} — [{string.Join(" | ", segments.Select(s => "'" + s.Trim() + "'"))}]");

        // Gather the real (non-noise) text of the read, in order
        string? usable_text = null;
        // With --step equal to --length every line ends finished with \n, and a \r redraw only
        // blanks it first, so each usable line of a read is new speech and all are kept.
        for (int i = segments.Length - 1; i >= 0; i--)
        {
          string text = segments[i].Trim();
          if (text.Length == 0)
            continue;

          if (IsNoise(text))
          {
            VoiceLog.Write("Reader", $"Filtered noise: '{text}'");
            continue;
          }

          usable_text = usable_text is null ? text : $"{text} {usable_text}";
        }

        if (usable_text is not null)
        {
          string accumulated;
          lock (_lock)
          {
            // A space separates each appended segment from the previous one.
            if (_accumulated_text.Length > 0)
              _accumulated_text.Append(' ');
            _accumulated_text.Append(usable_text);
            _latest_text = _accumulated_text.ToString();
            accumulated = _latest_text;
          }
          VoiceLog.Write("Reader", $"Accumulated: '{accumulated}'");

          try
          {
            OnTextUpdated?.Invoke(accumulated);
            VoiceLog.Write("Reader", "OnTextUpdated fired");
          }
          catch (Exception ex) { VoiceLog.Write("Reader", $"OnTextUpdated handler error: {ex.Message}"); }
        }
        else
        {
          VoiceLog.Write("Reader", "No usable text in this chunk");
        }
      }

      VoiceLog.Write("Reader", "ReadOutputLoop exiting");
    }
    catch (Exception ex)
    {
      VoiceLog.Write("Reader", $"ReadOutputLoop exception: {ex.GetType().Name}: {ex.Message}");
    }
  }

  /// <summary>
  /// Filters out whisper's non-speech annotations like [inaudible], [Music], [BLANK_AUDIO], etc.
  /// Also filters out init messages from whisper-stream startup.
  /// </summary>
  private static bool IsNoise(string text)
  {
    // [inaudible], [Music], [BLANK_AUDIO], [ Silence ], etc.
    if (text.StartsWith('[') && text.EndsWith(']')) return true;
    // (speaking in foreign language), etc.
    if (text.StartsWith('(') && text.EndsWith(')')) return true;
    // ### annotations
    if (text.StartsWith("###")) return true;
    // whisper init messages
    if (text.StartsWith("init:")) return true;
    if (text.StartsWith("whisper_")) return true;
    if (text.StartsWith("load_backend:")) return true;
    if (text.StartsWith("ggml_")) return true;
    // Lone dots
    if (text == "." || text == "..") return true;
    // Asterisk annotations
    if (text.StartsWith('*') && text.EndsWith('*')) return true;
    return false;
  }

  /// <summary>
  /// Matches CSI sequences such as ESC[2K or ESC[0;32m; other escape forms pass through unchanged.
  /// </summary>
  [GeneratedRegex(@"\x1B\[[0-9;]*[A-Za-z]")]
  private static partial Regex AnsiEscapePattern();

  /// <summary>
  /// Dispose stops the process and waits like Stop, discarding the returned text.
  /// </summary>
  public void Dispose() => Stop();
}
