/*
 * ScriptedChatClient acts as both a chat client and a factory that returns itself, answering
 * through a reply delegate that runs again on each call and keeping the last system prompt it was
 * sent. The tests use it to check SttNormalizer's fall-backs to the raw transcript and
 * TtsNormalizer's different prompts for auto and manual reading.
 */
using CyvaZa.Core.Providers;
using CyvaZa.Voice.Stt;
using CyvaZa.Voice.Tts;
using Microsoft.Extensions.AI;

namespace CyvaZa.Tests.Voice;

/// <summary>Answers every request with a fixed reply and remembers the system prompt it got.</summary>
internal sealed class ScriptedChatClient(Func<string> reply) : IChatClient, IChatClientFactory
{
    /// <summary>
    /// Overwritten on each call, so it reflects only the latest request.
    /// </summary>
    public string? LastSystemPrompt;

    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default)
    {
        // First throws when a request has no system message.
        LastSystemPrompt = messages.First(m => m.Role == ChatRole.System).Text;
        // Calling reply() at answer time lets a throwing delegate fail that call. It also lets a
        // captured variable that changes between calls change the answer.
        return Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, reply())));
    }

    public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default) =>
        throw new NotSupportedException();
    public object? GetService(Type service_type, object? key = null) => null;
    public void Dispose() { }
    /// <summary>
    /// Any model id gets this same instance.
    /// </summary>
    public IChatClient Create(string model_id) => this;
    public void DisposeClient(IChatClient client) { }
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
        // Auto mode's system prompt asks for a summary; the manual prompt below asks instead for a
        // faithful reading.
        Assert.Contains("SUMMARIZE", client.LastSystemPrompt);
        Assert.Equal(reply, await normalizer.NormalizeForManualAsync("```cs\nx++;\n```", CancellationToken.None));
        Assert.DoesNotContain("SUMMARIZE", client.LastSystemPrompt);
        Assert.Contains("faithfully", client.LastSystemPrompt);

        // A blank model reply silences auto mode, but a manual request still reads the text itself.
        reply = " ";
        // The lambda captures the variable reply, so the blank reply now applies, and auto mode
        // returns null.
        Assert.Null(await normalizer.NormalizeForAutoAsync("All tests pass.", CancellationToken.None));
        Assert.Equal("All tests pass.", await normalizer.NormalizeForManualAsync("All tests pass.", CancellationToken.None));
    }
}
