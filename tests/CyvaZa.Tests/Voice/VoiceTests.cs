using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using CyvaZa.Core.Config;
using CyvaZa.Core.Providers;
using CyvaZa.Voice;
using CyvaZa.Voice.Client;
using CyvaZa.Voice.Stt;
using CyvaZa.Voice.Tts;
using Microsoft.Extensions.AI;

namespace CyvaZa.Tests.Voice;

/// <summary>Answers every request with a fixed reply and remembers the system prompt it got.</summary>
internal sealed class ScriptedChatClient(Func<string> reply) : IChatClient, IChatClientFactory
{
    public string? LastSystemPrompt;

    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default)
    {
        LastSystemPrompt = messages.First(m => m.Role == ChatRole.System).Text;
        return Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, reply())));
    }

    public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default) =>
        throw new NotSupportedException();
    public object? GetService(Type service_type, object? key = null) => null;
    public void Dispose() { }
    public IChatClient Create(string model_id) => this;
    public void DisposeClient(IChatClient client) { }
}

public class VoiceStateTests
{
    [Fact]
    public void Activity_event_fires_once_per_real_change()
    {
        var state = new VoiceState();
        var seen = new List<VoiceActivity>();
        state.OnActivityChanged += seen.Add;

        foreach (var a in new[] { VoiceActivity.Recording, VoiceActivity.Recording, VoiceActivity.Idle, VoiceActivity.Idle })
            state.SetActivity(a);

        Assert.Equal([VoiceActivity.Recording, VoiceActivity.Idle], seen);
    }

    [Fact]
    public void Tts_toggle_flips_the_shared_auto_mode_without_touching_activity()
    {
        var state = new VoiceState();
        var events = 0;
        state.OnActivityChanged += _ => events++;
        using var tts = new TtsEngine(new VoiceConfig { TtsNormalizationModel = "m" }, state, new ScriptedChatClient(() => ""));

        Assert.True(tts.ToggleAutoMode());
        Assert.True(state.TtsAutoMode);
        Assert.False(tts.ToggleAutoMode());
        Assert.False(state.TtsAutoMode);
        Assert.Equal(0, events);
    }
}

public class VoiceNormalizerTests
{
    [Theory]
    [InlineData("  The JSON file is broken.  ", "The JSON file is broken.")]
    [InlineData("Could you please provide more context?", "um the jason file is broken")]
    [InlineData("", "um the jason file is broken")]
    public async Task Stt_normalizer_keeps_the_raw_transcript_when_the_model_refuses_or_says_nothing(string reply, string expected)
    {
        var normalizer = new SttNormalizer(new ScriptedChatClient(() => reply), "m");
        Assert.Equal(expected, await normalizer.NormalizeAsync("um the jason file is broken"));
    }

    [Fact]
    public async Task Stt_normalizer_falls_back_to_raw_text_when_the_model_throws()
    {
        var normalizer = new SttNormalizer(new ScriptedChatClient(() => throw new HttpRequestException("down")), "m");
        Assert.Equal("raw words", await normalizer.NormalizeAsync("raw words"));
    }

    [Fact]
    public async Task Tts_auto_mode_may_summarise_and_stay_silent_while_manual_reads_faithfully()
    {
        var reply = "Done, check your screen for the details.";
        var client = new ScriptedChatClient(() => reply);
        var normalizer = new TtsNormalizer(client, "m");

        Assert.Equal(reply, await normalizer.NormalizeForAutoAsync("```cs\nx++;\n```", CancellationToken.None));
        Assert.Contains("SUMMARIZE", client.LastSystemPrompt);
        Assert.Equal(reply, await normalizer.NormalizeForManualAsync("```cs\nx++;\n```", CancellationToken.None));
        Assert.DoesNotContain("SUMMARIZE", client.LastSystemPrompt);
        Assert.Contains("faithfully", client.LastSystemPrompt);

        // A blank model reply silences auto mode, but a manual request still reads the text itself.
        reply = " ";
        Assert.Null(await normalizer.NormalizeForAutoAsync("All tests pass.", CancellationToken.None));
        Assert.Equal("All tests pass.", await normalizer.NormalizeForManualAsync("All tests pass.", CancellationToken.None));
    }
}

[Collection("HOME")] // it changes PATH, as the daemon test in VoiceJobsTests does
public class SttStreamingTests
{
    /// <summary>
    /// Runs the whisper-stream stand-in from stubs/, whose output redraws each line with ESC[2K and
    /// CR and adds "[Start speaking]" and "[BLANK_AUDIO]" lines around the speech.
    /// </summary>
    [Fact]
    public async Task StartStreaming_returns_while_listening_and_delivers_only_the_spoken_words()
    {
        var stubs = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "stubs", "whisper-stream")))
            stubs = Path.GetDirectoryName(stubs) ?? throw new InvalidOperationException("stubs/ not found");
        var mic_text = Path.GetTempFileName();
        var model = Path.GetTempFileName();
        File.WriteAllText(mic_text, "hello brave world");
        var old_path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + old_path);
        Environment.SetEnvironmentVariable("LR_VOICE_MIC_TEXT", mic_text);
        try
        {
            var state = new VoiceState();
            using var stt = new SttEngine(new VoiceConfig { SttModel = model }, state, new ScriptedChatClient(() => ""));
            var streamed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            string? final_text = null;
            stt.OnStreamingText += t => streamed.TrySetResult(t);
            stt.OnFinalText += t => final_text = t;
            stt.OnError += e => streamed.TrySetException(new Exception(e));

            Assert.True(Task.Run(stt.StartStreaming).Wait(TimeSpan.FromSeconds(5)), "StartStreaming blocked");
            Assert.Equal(VoiceActivity.Recording, state.Activity);
            Assert.Equal("hello brave world", await streamed.Task.WaitAsync(TimeSpan.FromSeconds(15)));

            stt.ForceStop();
            Assert.Equal("hello brave world", final_text);
            Assert.Equal(VoiceActivity.Idle, state.Activity);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", old_path);
            Environment.SetEnvironmentVariable("LR_VOICE_MIC_TEXT", null);
            File.Delete(mic_text);
            File.Delete(model);
        }
    }
}

public class VoiceDaemonClientTests
{
    [Fact]
    public async Task Activity_names_are_taken_only_when_they_match_the_enum_exactly()
    {
        var sock_path = Path.Combine(Path.GetTempPath(), $"vd-{Guid.NewGuid():N}.sock");
        var daemon = new SocketDaemon(sock_path, (method, _) => method == "voice/connect"
            ? ("""{"DaemonVersion":"t","SttAvailable":true,"TtsAvailable":true}""",
                [.. new[] { "Speaking", "speaking", "listening", "Recording" }
                    .Select(name => SocketDaemon.Notify("voice/activityChanged", $$"""{"Activity":"{{name}}"}"""))])
            : ("null", []));

        var seen = new List<VoiceActivity>();
        var two_seen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using (var client = new VoiceDaemonClient())
        {
            client.OnActivityChanged += a => { lock (seen) { seen.Add(a); if (seen.Count == 2) two_seen.TrySetResult(); } };
            var connect = typeof(VoiceDaemonClient).GetMethod("ConnectToSocketAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
            Assert.True(await (Task<bool>)connect.Invoke(client, [sock_path, CancellationToken.None])!);
            await two_seen.Task.WaitAsync(TimeSpan.FromSeconds(5));
            await Task.Delay(200); // room for a wrongly accepted name to show up
            lock (seen) Assert.Equal([VoiceActivity.Recording, VoiceActivity.Speaking], seen.Order());
        }
        await daemon.DisposeAsync();
        File.Delete(sock_path);
    }
}
