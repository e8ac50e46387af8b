/*
 * Tests the voice pieces against fakes: SocketDaemon plays the daemon on a Unix socket for
 * VoiceDaemonClient, and shell scripts named like the real tools stand in for whisper-stream,
 * piper, play and sox in the voice bin folder. Each test sets HOME to a temporary folder first, so
 * the socket, the pid file and the voice folders all end up under that folder. PATH is saved and
 * restored because two of the tests change it. Streaming and playback are checked with
 * TaskCompletionSources or by polling, each bounded by Wait, and the setup tests use an
 * already-cancelled token so that no download can start.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using CyvaZa.Core.Config;
using CyvaZa.Voice;
using CyvaZa.Voice.Client;
using CyvaZa.Voice.Setup;
using CyvaZa.Voice.Stt;
using CyvaZa.Voice.Tts;

namespace CyvaZa.Tests.Voice;

/// <summary>
/// A voice daemon of the test's own on a Unix socket, speaking newline-delimited JSON-RPC to one
/// client: each request is answered through <c>answer</c> (method, first parameter) with a raw JSON
/// result, or an error when it starts with <c>{"code"</c>, and notifications written before it; the
/// requests are kept.
/// </summary>
internal sealed class SocketDaemon : IAsyncDisposable
{
    /// <summary>
    /// Added to on the daemon's background loop, under a lock. Tests read it after DisposeAsync has
    /// waited for that loop to end.
    /// </summary>
    public readonly List<(string Method, JsonElement Param)> Received = [];
    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
    private readonly Task _loop;

    /// <summary>
    /// Builds a notification with no id, wrapping the raw JSON param in a one-element array. For
    /// example, Notify("voice/finalText", """{"Text":"x"}""") gives
    /// {"jsonrpc":"2.0","method":"voice/finalText","params":[{"Text":"x"}]}.
    /// </summary>
    public static string Notify(string method, string param) => $$"""{"jsonrpc":"2.0","method":"{{method}}","params":[{{param}}]}""";

    public SocketDaemon(string path, Func<string, JsonElement, (string Result, string[] Notifications)> answer)
    {
        _listener.Bind(new UnixDomainSocketEndPoint(path));
        // The loop below accepts just one connection, so each daemon serves a single client.
        _listener.Listen(1);
        _loop = Task.Run(async () =>
        {
            // ownsSocket closes the accepted socket when the stream is disposed.
            using var stream = new NetworkStream(await _listener.AcceptAsync(), ownsSocket: true);
            using var reader = new StreamReader(stream);
            // AutoFlush sends each reply line at once, and "\n" keeps lines newline-delimited on
            // every platform.
            using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
            // ReadLineAsync returns null when the client closes its end, which ends the loop.
            while (await reader.ReadLineAsync() is { } line)
            {
                var message = JsonDocument.Parse(line).RootElement;
                // Clone copies the first parameter out of the parsed document, so it stays valid
                // after that document is gone.
                var (method, param) = (message.GetProperty("method").GetString()!, message.GetProperty("params")[0].Clone());
                lock (Received) Received.Add((method, param));
                var (result, notifications) = answer(method, param);
                // Notifications are written before the reply. A client therefore sees, for
                // example, the Recording activity and the partial text before startListening
                // returns.
                foreach (var notification in notifications)
                    await writer.WriteLineAsync(notification);
                // Requests with no id are notifications from the client and get no reply. A result
                // starting with {"code" is sent under "error" instead of "result".
                if (message.TryGetProperty("id", out var id))
                    await writer.WriteLineAsync($$"""{"jsonrpc":"2.0","id":{{id.GetRawText()}},"{{(result.StartsWith("{\"code\"") ? "error" : "result")}}":{{result}}}""");
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        // WaitAsync throws TimeoutException after five seconds. It also rethrows any exception
        // from the loop, so a failure inside the daemon fails the test.
        await _loop.WaitAsync(TimeSpan.FromSeconds(5)); // ends when the client goes
        _listener.Dispose();
    }
}

/// <summary>Voice through the daemon, local dictation and speech, and voice setup, through the pieces
/// Program.CreateVoiceAsync and --setup-voice use.</summary>
[Collection("HOME")]
public sealed class VoiceJobsTests : IDisposable
{
    /// <summary>
    /// The upper bound on every wait for an event, file or task in these tests.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly string _home = Directory.CreateTempSubdirectory("cyvaza-home").FullName;
    private readonly string? _old_home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _old_path = Environment.GetEnvironmentVariable("PATH");

    public VoiceJobsTests()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        // Created only after HOME is switched, so that it sits in the temporary home.
        Directory.CreateDirectory(ConfigPaths.VoiceBinDir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _old_home);
        Environment.SetEnvironmentVariable("PATH", _old_path);
        Directory.Delete(_home, true);
    }

    /// <summary>A tool of the test's own in ~/.cyvaza/voice/bin, which ResolveBinary searches first.</summary>
    private static void Tool(string name, string script)
    {
        var path = Path.Combine(ConfigPaths.VoiceBinDir, name);
        File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
        // The owner needs execute permission for the script to run as a program.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [Fact]
    public async Task The_daemon_client_listens_hands_on_the_final_text_speaks_and_sets_auto_mode()
    {
        // Each method gets a canned reply. setTtsAutoMode sends back whatever Enabled value it was
        // given, so the client's own toggle decides the notified state.
        await using var daemon = new SocketDaemon(ConfigPaths.VoiceSocketPath, (method, param) => method switch
        {
            "voice/connect" => ("""{"Success":true,"DaemonVersion":"t","SttAvailable":true,"TtsAvailable":true}""", []),
            "voice/startListening" => ("null", [SocketDaemon.Notify("voice/activityChanged", """{"Activity":"Recording"}"""),
                SocketDaemon.Notify("voice/streamingText", """{"Text":"fix the","IsPartial":true}""")]),
            "voice/stopListening" => ("""{"FinalText":"fix the parser"}""", [SocketDaemon.Notify("voice/finalText", """{"Text":"fix the parser"}"""),
                SocketDaemon.Notify("voice/activityChanged", """{"Activity":"Idle"}""")]),
            "voice/setTtsAutoMode" => ("null", [SocketDaemon.Notify("voice/autoModeChanged", $$"""{"Enabled":{{param.GetProperty("Enabled").GetRawText()}}}""")]),
            _ => ("null", []),
        });
        // Continuations run asynchronously, so the test does not resume inside the client's event
        // handler.
        var streamed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var final_text = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var auto_mode = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        using (var client = new VoiceDaemonClient("cyvaza"))
        {
            // TrySetResult keeps only the first value; later events are ignored.
            client.OnStreamingText += t => streamed.TrySetResult(t);
            client.OnFinalText += t => final_text.TrySetResult(t);
            client.OnAutoModeChanged += e => auto_mode.TrySetResult(e);
            Assert.True(await client.ConnectAsync(CancellationToken.None));

            client.StartListening();
            Assert.Equal("fix the", await streamed.Task.WaitAsync(Wait));
            // The activityChanged notification was written before the streaming text, so Activity
            // is already Recording by the time that text arrives.
            Assert.Equal(VoiceActivity.Recording, client.Activity);
            client.ForceStop();
            Assert.Equal("fix the parser", await final_text.Task.WaitAsync(Wait));

            await client.SpeakAsync("All done.", true, CancellationToken.None);
            // The toggle reports the new state, which is on because it started off.
            Assert.True(client.ToggleAutoMode());
            Assert.True(await auto_mode.Task.WaitAsync(Wait));
        }
        // Disposed here so the daemon loop has ended and logged every request before Received is
        // read.
        await daemon.DisposeAsync();

        // Single also proves that exactly one speak request was sent.
        var speak = daemon.Received.Single(r => r.Method == "voice/speak").Param;
        Assert.Equal("All done.", speak.GetProperty("Text").GetString());
        Assert.True(speak.GetProperty("IsAuto").GetBoolean());
        // The speak request carries the same ClientId as the first request the daemon received.
        Assert.Equal(daemon.Received[0].Param.GetProperty("ClientId").GetString(), speak.GetProperty("ClientId").GetString());
    }

    [Fact]
    public async Task A_daemon_refusing_the_connect_leaves_the_client_unconnected_with_no_activity_change()
    {
        // Every request, including connect, gets a JSON-RPC error.
        await using var daemon = new SocketDaemon(ConfigPaths.VoiceSocketPath, (_, _) => ("""{"code":-32000,"message":"busy"}""", []));
        using var client = new VoiceDaemonClient("cyvaza");
        var changes = 0;
        // Counted with Interlocked because the event may fire on another thread.
        client.OnActivityChanged += _ => Interlocked.Increment(ref changes);

        // With no lr-voice-daemon to start (it would find this one running and connect again) the refusal is final.
        Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator,
            _old_path!.Split(Path.PathSeparator).Where(dir => !File.Exists(Path.Combine(dir, "lr-voice-daemon")))));
        Assert.False(await client.ConnectAsync(CancellationToken.None));
        await Task.Delay(1500); // a reconnect would have begun after a second

        Assert.False(client.IsConnected);
        Assert.Equal(0, changes);
    }

    /// <summary>Runs the lr-voice-daemon stand-in from stubs/, whose start removes a stale socket file.</summary>
    [Fact]
    public async Task A_socket_file_left_by_a_dead_daemon_gets_the_daemon_started()
    {
        // Walks up from the test's output folder until it finds stubs/lr-voice-daemon. Reaching
        // the root, where GetDirectoryName returns null, throws instead.
        var stubs = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "stubs", "lr-voice-daemon")))
            stubs = Path.GetDirectoryName(stubs) ?? throw new InvalidOperationException("stubs/ not found");
        using var dead = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        // Bound but never listening, so the file exists but connecting to it fails.
        dead.Bind(new UnixDomainSocketEndPoint(ConfigPaths.VoiceSocketPath)); // a socket file nobody listens on
        var old_path = Environment.GetEnvironmentVariable("PATH");
        // Putting stubs first on PATH makes the client find the stub before any real daemon.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + old_path);
        try
        {
            using var client = new VoiceDaemonClient("cyvaza");
            Assert.True(await client.ConnectAsync(CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", old_path);
            // Kills whatever process the pid file names, so the started daemon does not outlive
            // the test.
            if (File.Exists(ConfigPaths.VoicePidPath))
                Process.GetProcessById(int.Parse(File.ReadAllText(ConfigPaths.VoicePidPath))).Kill();
        }
    }

    /// <summary>
    /// whisper-stream of the test's own: one output with escape codes, the words and noise lines
    /// after them (the runner drops the noise), then only noise.
    /// </summary>
    [Fact]
    public async Task Local_dictation_drops_escape_codes_and_noise_and_is_normalised_by_the_model()
    {
        // Prints init noise, then one line with the words wrapped in escape codes and followed by
        // noise lines. A second later it prints a blank-audio line, then sleeps so the process
        // stays alive until it is stopped.
        Tool("whisper-stream", """
            printf 'init: found 1 capture devices\n[Start speaking]\n'
            printf '\033[2K\r\033[0;32m um fix the jason parser\033[0m\n (music)\n [BLANK_AUDIO]\n *laughs*\n .\n ### x\n whisper_init: x\n init: x\n'
            sleep 1; printf '\033[2K\r [BLANK_AUDIO]\n'
            exec sleep 30
            """);
        var model = Path.Combine(_home, "model.bin");
        // An empty file is enough to stand in for the model at the configured path.
        File.WriteAllText(model, "");
        var normaliser = new ScriptedChatClient(() => "Fix the JSON parser.");
        var state = new VoiceState();
        using var stt = new SttEngine(new VoiceConfig { SttModel = model, SttNormalizationModel = "m" }, state, normaliser);
        var streamed = new List<string>();
        string? final_text = null;
        // Locked because the event is raised from the thread reading the tool's output.
        stt.OnStreamingText += t => { lock (streamed) streamed.Add(t); };
        stt.OnFinalText += t => final_text = t;

        stt.StartStreaming();
        Assert.Equal(VoiceActivity.Recording, state.Activity);
        // Two seconds outlasts the script's one-second sleep, so the later blank-audio line has
        // been read too.
        await Task.Delay(2000);
        await stt.StopAndNormalizeAsync();

        // Exactly one partial text arrives, with escape codes and surrounding spaces removed. The
        // noise lines and the later blank audio add nothing.
        Assert.Equal(["um fix the jason parser"], streamed);
        Assert.Equal("Fix the JSON parser.", final_text);
        Assert.Equal(VoiceActivity.Idle, state.Activity);
    }

    /// <summary>
    /// piper and play of the test's own: piper loads its voice and logs to stderr, as the real one
    /// does, and ends when it can't; then it hands its input on as the "audio"; play keeps it and
    /// plays on until stopped.
    /// </summary>
    [Fact]
    public async Task An_answer_goes_through_piper_to_play_while_Speaking_and_Esc_stops_it()
    {
        var played = Path.Combine(_home, "played");
        // set -e ends the script if writing to stderr fails. Otherwise, after the pause and the
        // log line, cat passes the text through as the "audio".
        Tool("piper", "set -e\nsleep 0.3\necho 'piper: loaded voice' >&2\ncat");
        // Records play's arguments and the audio it receives, then sleeps until it is stopped.
        Tool("play", $"echo \"$*\" > '{played}.args'\ncat > '{played}'\nexec sleep 30");
        var voice = Path.Combine(_home, "voice.onnx");
        File.WriteAllText(voice, "");
        var state = new VoiceState();
        using var tts = new TtsEngine(new VoiceConfig { TtsVoice = voice, TtsNormalizationModel = "m" }, state,
            new ScriptedChatClient(() => "All tests pass."));
        var errors = new List<string>();
        tts.OnError += errors.Add;

        var speaking = tts.SpeakAsync("**All** tests pass.", is_auto: false, CancellationToken.None);
        var waited = Stopwatch.StartNew();
        // Polls every 50 ms until play has received the whole normalised text, or until Wait runs
        // out.
        while (!(File.Exists(played) && File.ReadAllText(played) == "All tests pass.") && waited.Elapsed < Wait)
            await Task.Delay(50);

        Assert.Equal("All tests pass.", File.ReadAllText(played));
        // SoX play arguments: raw 22050 Hz signed 16-bit mono audio, read from standard input.
        Assert.Equal("-t raw -r 22050 -e signed -b 16 -c 1 -", File.ReadAllText(played + ".args").Trim());
        Assert.Equal(VoiceActivity.Speaking, state.Activity);
        tts.StopPlayback();
        await speaking.WaitAsync(Wait);
        Assert.Equal(VoiceActivity.Idle, state.Activity);
        // piper's log line on stderr must not be reported as an error.
        Assert.Empty(errors);
    }

    /// <summary>play of the test's own that, like SoX's on a machine with no sound card, fails at once.</summary>
    [Fact]
    public async Task A_reading_ends_when_play_finds_no_audio_device()
    {
        // piper ignores its input and outputs a million zero bytes, while play fails at once. The
        // reading must still end, and within Wait.
        Tool("piper", "cat > /dev/null\nhead -c 1000000 /dev/zero");
        Tool("play", "echo 'play FAIL sox: Sorry, there is no default audio device configured' >&2\nexit 1");
        var voice = Path.Combine(_home, "voice.onnx");
        File.WriteAllText(voice, "");
        var state = new VoiceState();
        using var tts = new TtsEngine(new VoiceConfig { TtsVoice = voice, TtsNormalizationModel = "m" }, state,
            new ScriptedChatClient(() => "All tests pass."));

        await tts.SpeakAsync("All tests pass.", is_auto: false, CancellationToken.None).WaitAsync(Wait);
        Assert.Equal(VoiceActivity.Idle, state.Activity);
    }

    [Fact]
    public async Task A_reading_whose_model_call_fails_reports_it_and_returns_to_Idle()
    {
        var state = new VoiceState();
        // The normalisation call throws before any voice or tool is needed.
        using var tts = new TtsEngine(new VoiceConfig { TtsNormalizationModel = "m" }, state,
            new ScriptedChatClient(() => throw new HttpRequestException("connection refused")));

        // The model's exception reaches the caller, and the state still goes back to Idle.
        await Assert.ThrowsAsync<HttpRequestException>(() => tts.SpeakAsync("All tests pass.", is_auto: true, CancellationToken.None));
        Assert.Equal(VoiceActivity.Idle, state.Activity);
    }

    [Fact]
    public async Task Voice_setup_creates_the_voice_folders_and_reports_each_tool_and_model()
    {
        // Only piper is present, and it answers with a version line.
        Tool("piper", "echo piper 1.0");
        var output = new StringWriter();
        using var offline = new CancellationTokenSource();
        offline.Cancel(); // no download may reach out; each fails with the code's own message

        // RunAsync returns false because the downloads could not complete.
        Assert.False(await VoiceSetup.RunAsync(output, offline.Token));

        foreach (var dir in new[] { ConfigPaths.WhisperModelsDir, ConfigPaths.PiperModelsDir, ConfigPaths.VadModelsDir })
            Assert.True(Directory.Exists(dir), dir);
        var text = output.ToString();
        foreach (var line in new[] { "[piper] Already installed", "[whisper model] Download failed", "[piper voice] Download failed",
                     "[silero vad] Download failed", "[piper] OK — piper 1.0", "Some components could not be installed" })
            Assert.Contains(line, text);
    }

    [Fact]
    public async Task Setup_is_complete_with_whisper_stream_the_tool_dictation_runs()
    {
        foreach (var (name, version) in new[] { ("sox", "sox v14"), ("whisper-stream", "usage: whisper-stream [options]"), ("piper", "piper 1.0") })
            Tool(name, $"echo '{version}'");
        // Empty files under the model names setup looks for mean nothing needs downloading.
        foreach (var model in new[] { Path.Combine(ConfigPaths.WhisperModelsDir, "ggml-large-v3-turbo-q5_0.bin"),
                     Path.Combine(ConfigPaths.PiperModelsDir, "en_GB-cori-high.onnx"), Path.Combine(ConfigPaths.VadModelsDir, "silero_vad.onnx") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(model)!);
            File.WriteAllText(model, "");
        }
        var output = new StringWriter();
        using var offline = new CancellationTokenSource();
        offline.Cancel();

        // With everything present, setup succeeds without any download. The output is passed as
        // the failure message.
        Assert.True(await VoiceSetup.RunAsync(output, offline.Token), output.ToString());
        Assert.Contains("[whisper-stream] Already installed", output.ToString());
        Assert.Contains("[whisper-stream] OK — usage: whisper-stream [options]", output.ToString());
    }
}
