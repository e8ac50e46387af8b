/*
 * Checks session storage and resume, history rendering, context compaction, the status bar's token
 * and cost figures, slash-command parsing and the user config writer. Stub chat clients stand in
 * for models with fixed answers. SummaryClient returns "summary" to every one-shot call.
 * UsageClient reports set input-token counts, so the status figures can be traced by hand. Tests
 * that need a database, a console or a home directory build their own in a temp directory or a
 * StringWriter.
 */
using System.Text.Json.Nodes;
using CyvaZa.Core.Agent;
using CyvaZa.Core.Config;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;
using CyvaZa.Core.Providers.Middleware;
using CyvaZa.Core.Session;
using CyvaZa.Core.Tools;
using CyvaZa.Tui;
using CyvaZa.Tui.Status;
using Microsoft.Extensions.AI;
using CyvaZa.Tui.Rendering;
using Microsoft.Extensions.Logging.Abstractions;
using Spectre.Console;

namespace CyvaZa.Tests.Sessions;

/// <summary>Answers every request with one fixed text, as the summarizer of a compaction, unless cancelled.</summary>
internal sealed class SummaryClient : IChatClient
{
    /// <summary>
    /// A token cancelled before the call yields a cancelled task. The compaction cancellation test
    /// relies on this to get its OperationCanceledException.
    /// </summary>
    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default) =>
        ct.IsCancellationRequested ? Task.FromCanceled<ChatResponse>(ct) : Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, "summary")));
    public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default) =>
        throw new NotSupportedException();
    public object? GetService(Type service_type, object? key = null) => null;
    public void Dispose() { }
}

public class SessionResumeTests
{
    [Fact]
    public async Task Resumed_session_gives_back_its_messages_and_model()
    {
        // Each run gets its own temp directory, so the database starts empty.
        var dir = Directory.CreateTempSubdirectory("cyvaza-sessions").FullName;
        try
        {
            var db = Path.Combine(dir, "sessions.db");
            var store = new SqliteSessionStore(db);
            // The session starts on local/a and is switched to local/b below, so the listing after
            // reopening must report the later model.
            var session = await store.CreateSessionAsync("/proj", "local/a", default);
            // The four messages cover plain text, a tool call with an argument, its result and a
            // final answer. The round trip must keep roles, content types, call ids and arguments.
            await store.SaveMessagesAsync(session.Id, [
                new ChatMessage(ChatRole.User, "read it"),
                new ChatMessage(ChatRole.Assistant, [new FunctionCallContent("c1", "Read", new Dictionary<string, object?> { ["file_path"] = "a.txt" })]),
                new ChatMessage(ChatRole.Tool, [new FunctionResultContent("c1", "hello")]),
                new ChatMessage(ChatRole.Assistant, "done"),
            ], default);
            await store.UpdateModelAsync(session.Id, "local/b", default);

            // A new store over the same file, as after a restart; the id shown is 8 characters.
            var reopened = new SqliteSessionStore(db);
            // A match on the first 8 characters stands in for a short id. This form of
            // Assert.Single requires exactly one session to match.
            var found = Assert.Single(await reopened.ListSessionsAsync("/proj", default), s => s.Id.StartsWith(session.Id[..8]));
            Assert.Equal("local/b", found.Model);
            var messages = await reopened.LoadMessagesAsync(found.Id, default);
            Assert.Equal([ChatRole.User, ChatRole.Assistant, ChatRole.Tool, ChatRole.Assistant], messages.Select(m => m.Role));
            var call = Assert.IsType<FunctionCallContent>(Assert.Single(messages[1].Contents));
            // The cast expects the stored argument to come back as a string value.
            Assert.Equal(("c1", "Read", "a.txt"), (call.CallId, call.Name, (string?)call.Arguments!["file_path"]));
            Assert.Equal("c1", Assert.IsType<FunctionResultContent>(Assert.Single(messages[2].Contents)).CallId);
            Assert.Equal("done", messages[3].Text);
        }
        finally
        {
            // Pooled SQLite connections can keep the file open, and clearing them lets the
            // directory be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Resumed_xml_mode_turns_show_their_text_and_tool_lines_not_the_markup()
    {
        var writer = new StringWriter();
        // Output goes as plain text, without ANSI codes or colour, into the StringWriter, so the
        // rendered history can be searched as a string.
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.No, ColorSystem = ColorSystemSupport.NoColors, Out = new AnsiConsoleOutput(writer),
        });

        // The assistant turn embeds a tool call in tags, and the following user turn carries its
        // result in tags. The rendering must show the prose and a "Read(a.txt)" line, but no tag
        // text.
        new ChatRenderer().WriteSessionHistory([
            new ChatMessage(ChatRole.User, "read it"),
            new ChatMessage(ChatRole.Assistant, "Reading.\n<tool_call>\n<tool>Read</tool>\n<file_path>a.txt</file_path>\n</tool_call>\n"),
            new ChatMessage(ChatRole.User, "[Tool Results]\n<tool_result>\n<output>hello</output>\n</tool_result>\n"),
        ]);

        var shown = writer.ToString();
        Assert.Contains("Reading.", shown);
        Assert.Contains("Read(a.txt)", shown);
        Assert.DoesNotContain("<tool", shown);
    }
}

public class CompactionTests
{
    /// <summary>A user question, a tool call and its result, per turn.</summary>
    private static IEnumerable<ChatMessage> Turn(int i, int result_length) =>
    [
        new ChatMessage(ChatRole.User, $"question {i}"),
        new ChatMessage(ChatRole.Assistant, [new FunctionCallContent($"c{i}", "Read")]),
        new ChatMessage(ChatRole.Tool, [new FunctionResultContent($"c{i}", new string('r', result_length))]),
    ];

    /// <summary>
    /// Walks every content in order and fails on any result whose call id was not seen earlier.
    /// This catches a result placed before its call, or one whose call was dropped.
    /// </summary>
    private static void AssertEveryResultFollowsItsCall(IReadOnlyList<ChatMessage> messages)
    {
        var calls = new HashSet<string>();
        foreach (var content in messages.SelectMany(m => m.Contents))
        {
            if (content is FunctionCallContent call) calls.Add(call.CallId);
            if (content is FunctionResultContent result) Assert.Contains(result.CallId, calls);
        }
    }

    [Fact]
    public async Task Compact_now_shrinks_a_long_history()
    {
        // The window comes from the model info the holder is given, as Program.cs gives the config's.
        var options = new AgentOptions { WorkingDirectory = "/", Model = "local/stub" };
        // A 2000-token window is given through the model info. The 6000-character opener and six
        // turns with 400-character results are built to be large against it.
        var holder = new ChatClientHolder(new SummaryClient(), "local/stub", new ModelInfo { Id = "local/stub", ContextWindowTokens = 2000 });
        var registry = new ToolRegistry();
        // The loop and the compaction service share one holder, so the summary goes to the same
        // stub client.
        using var loop = new AgentLoop(holder, registry, new ToolExecutor(registry, NullLogger<ToolExecutor>.Instance), options,
            NullLogger<AgentLoop>.Instance, new CompactionService(holder, NullLogger<CompactionService>.Instance));
        loop.LoadMessages([new ChatMessage(ChatRole.User, new string('x', 6000)), new ChatMessage(ChatRole.Assistant, "ok"),
            .. Enumerable.Range(1, 6).SelectMany(i => Turn(i, 400))]);

        // The result is nullable, and a value is expected here, carrying message and token counts
        // from before and after.
        var result = await loop.CompactNowAsync(default);

        Assert.NotNull(result);
        Assert.True(result.Value.MessagesAfter < result.Value.MessagesBefore);
        // Tokens must drop below half the earlier estimate, not just shrink.
        Assert.True(result.Value.TokensAfter < result.Value.TokensBefore / 2);
        // The summary comes first, as a message starting with the compaction marker.
        Assert.StartsWith("[Conversation compacted", loop.Messages[0].Text);
        AssertEveryResultFollowsItsCall(loop.Messages);
    }

    [Fact]
    public async Task Tiers_keep_each_tool_result_with_its_call()
    {
        var service = new CompactionService(new SummaryClient(), NullLogger<CompactionService>.Instance);

        // Tier 1: an old long result is cut but keeps its call id; the last 3 turns stay whole.
        List<ChatMessage> history = [.. Enumerable.Range(1, 4).SelectMany(i => Turn(i, 1000))];
        // The arguments are the history, its current estimate and a window. Here the window is
        // 100_000, far above the estimate, yet the old long result is still expected to be cut.
        var trimmed = await service.CompactAsync(history, CompactionService.EstimateTokens(history), 100_000, default);
        // Index 2 is turn 1's result, and its text becomes a marker recording the 1000 characters
        // removed.
        var old_result = Assert.IsType<FunctionResultContent>(Assert.Single(trimmed[2].Contents));
        Assert.Equal(("c1", "[Truncated: 1000 chars]"), (old_result.CallId, (string?)old_result.Result));
        // Index 5 is turn 2's result. Turn 2 is among the last three of four turns, so its result
        // stays whole.
        Assert.Equal(new string('r', 1000), (string?)((FunctionResultContent)trimmed[5].Contents[0]).Result);

        // Tier 2 with no system message: the summary still leaves too much, so the older half of
        // the kept turns goes, and a tool result that would lead without its call goes too.
        history = [new ChatMessage(ChatRole.User, new string('x', 2000)), new ChatMessage(ChatRole.Assistant, "ok"),
            .. Enumerable.Range(1, 5).SelectMany(i => Turn(i, 490)), new ChatMessage(ChatRole.Assistant, "done")];
        // With an 800-token window, "question 4" at index 2 and "done" last show that the newest
        // turns are kept and older ones dropped.
        var compacted = await service.CompactAsync(history, CompactionService.EstimateTokens(history), 800, default);

        Assert.StartsWith("[Conversation compacted", compacted[0].Text);
        Assert.Equal("question 4", compacted[2].Text);
        Assert.Equal("done", compacted[^1].Text);
        AssertEveryResultFollowsItsCall(compacted);
    }

    [Fact]
    public async Task A_cancelled_summary_cancels_the_compaction_instead_of_dropping_turns()
    {
        var service = new CompactionService(new SummaryClient(), NullLogger<CompactionService>.Instance);
        // Eight turns against an 800-token window would need a summary. The pre-cancelled token
        // must make the call throw rather than return a history with turns removed.
        List<ChatMessage> history = [.. Enumerable.Range(1, 8).SelectMany(i => Turn(i, 400))];

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            service.CompactAsync(history, CompactionService.EstimateTokens(history), 800, new CancellationToken(true)));
    }
}

public class StatusFigureTests
{
    /// <summary>Streams a turn that reports 1,400 input tokens; a one-shot call (the recap) reports 150.</summary>
    private sealed class UsageClient : IChatClient
    {
        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default) =>
            Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, "recap")) { Usage = new UsageDetails { InputTokenCount = 150 } });
        public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default)
        {
            // Suspends once before the update, so the stream does not complete synchronously.
            await Task.Yield();
            // A single update carries both the text and its usage of 1400 input tokens.
            yield return new ChatResponseUpdate(ChatRole.Assistant, [new TextContent("ok"), new UsageContent(new UsageDetails { InputTokenCount = 1400 })]);
        }
        public object? GetService(Type service_type, object? key = null) => null;
        public void Dispose() { }
    }

    /// <summary>
    /// Shared by both tests: working directory "/", default permission mode and a plain evaluator.
    /// </summary>
    private static readonly TuiToolContext Context = new("/", PermissionMode.Default, new PermissionEvaluator());

    private static (ChatClientHolder, AgentLoop, StatusController) Start()
    {
        // The tracker wraps the stub directly, and the holder starts on anthropic/a.
        var holder = new ChatClientHolder(new CostTrackingChatClient(new UsageClient()), "anthropic/a");
        var registry = new ToolRegistry();
        var loop = new AgentLoop(holder, registry, new ToolExecutor(registry, NullLogger<ToolExecutor>.Instance),
            new AgentOptions { WorkingDirectory = "/", Model = "anthropic/a" }, NullLogger<AgentLoop>.Instance);
        // The status controller gets the tracker found in the current client. WatchHolder lets it
        // follow the client swap in the cost test.
        var status = new StatusController(loop, CostTrackingChatClient.FindIn(holder.Current));
        status.WatchHolder(holder);
        return (holder, loop, status);
    }

    [Fact]
    public async Task The_context_figure_stays_the_turns_after_the_recap_on_the_same_client()
    {
        var (holder, loop, status) = Start();
        // The turn streams one update, so the tracker records 1400 input tokens.
        await loop.RunAsync("hi", Context, default);

        // The recap runs on the same tracked client and adds 150, giving a total of 1400 + 150 =
        // 1550. The context figure must still be the turn's 1400, shown as "1.4K".
        await new RecapService(holder, NullLogger<RecapService>.Instance).GenerateAsync(loop.GetMessagesSnapshot(), default);
        status.Refresh();

        Assert.Equal("1.4K", status.Current.TokenText);
        Assert.Equal(1550, status.TotalInputTokens);
    }

    [Fact]
    public async Task Cost_totals_keep_the_turns_of_the_model_switched_from()
    {
        var (holder, loop, status) = Start();
        await loop.RunAsync("hi", Context, default);

        // A new tracker replaces the first for model b. Its turn adds another 1400, so a total of
        // 2800 shows that the first tracker's tokens were kept.
        holder.Set(new CostTrackingChatClient(new UsageClient()), "anthropic/b");
        await loop.RunAsync("again", Context, default);
        status.Refresh();

        Assert.Equal((2800, "$0.01"), (status.TotalInputTokens, status.Current.CostText));
    }
}

public class SlashCommandParsingTests
{
    /// <summary>
    /// The command word is matched after trimming and regardless of case. The argument keeps its
    /// case and loses its surrounding double or single quotes.
    /// </summary>
    [Theory]
    [InlineData("/resume", "resume-pick")]
    [InlineData("  /RESUME   ", "resume-pick")]
    [InlineData("/resume AbC12345", "resume:AbC12345")]
    [InlineData("/attach \"my pic.png\"", "attach:my pic.png")]
    [InlineData("/attach '/tmp/A b.png'", "attach:/tmp/A b.png")]
    public void Commands_with_arguments_keep_the_argument(string input, string action)
    {
        Assert.Equal(action, SlashCommandHandler.Handle(input, PermissionMode.Default).Action);
    }

    [Theory]
    [InlineData("/attach")]
    [InlineData("/attach \"\"")]
    public void Attach_without_a_path_shows_its_usage(string input)
    {
        // Both a missing path and an empty quoted path give no action, only a usage message.
        var result = SlashCommandHandler.Handle(input, PermissionMode.Default);
        Assert.Null(result.Action);
        Assert.Contains("Usage: /attach", result.Message);
    }
}

public class UserConfigWriterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp home.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("cyvaza-home").FullName;
    private readonly string? _old_home = Environment.GetEnvironmentVariable("HOME");

    /// <summary>
    /// HOME is pointed at the temp directory, and the test expects ConfigPaths to resolve under it.
    /// </summary>
    public UserConfigWriterTests() => Environment.SetEnvironmentVariable("HOME", _home);

    public void Dispose()
    {
        // Restores the old value. If HOME was unset before, passing null removes the variable
        // again.
        Environment.SetEnvironmentVariable("HOME", _old_home);
        Directory.Delete(_home, true);
    }

    [Fact]
    public async Task Upserts_replace_entries_by_key_and_keep_the_rest()
    {
        Directory.CreateDirectory(ConfigPaths.UserConfigDir);
        // Theme is a key the writer calls never set. The // comment means the writer must accept
        // comments when it reads the file.
        File.WriteAllText(ConfigPaths.UserConfigFile, """
            {"Theme":"dark", // kept
             "Providers":{"local":{"Endpoint":"http://old"}},"Models":[{"Id":"local/a","MaxOutputTokens":5}]}
            """);

        // The default provider is expected to come from the model id's prefix, "ollama".
        await UserConfigWriter.SetDefaultModelAsync("ollama/llama3:8b", default);
        // "LOCAL/A" replaces the stored "local/a" entry, so ids are matched regardless of case
        // while the new casing is written. The old MaxOutputTokens of 5 does not survive.
        await UserConfigWriter.UpsertModelAsync(new ModelInfo { Id = "LOCAL/A", ContextWindowTokens = 9, IsEnabled = false, Source = ModelInfoSource.UserConfig }, default);
        await UserConfigWriter.UpsertModelAsync(new ModelInfo { Id = "local/b" }, default);
        // The upsert replaces the whole provider entry, so the old Endpoint disappears.
        await UserConfigWriter.UpsertProviderAsync(new ProviderConfig { Name = "local", ApiKeyEnvVar = "K" }, default);
        await UserConfigWriter.UpsertProviderAsync(new ProviderConfig { Name = "studio", Type = "lm-studio", Endpoint = "http://s" }, default);
        // "studio" is added and then removed, so only "local" should remain.
        await UserConfigWriter.RemoveProviderAsync("studio", default);

        var json = JsonNode.Parse(File.ReadAllText(ConfigPaths.UserConfigFile))!;
        Assert.Equal("dark", (string?)json["Theme"]);
        Assert.Equal(("ollama/llama3:8b", "ollama"), ((string?)json["DefaultModel"], (string?)json["DefaultProvider"]));
        // Compared as exact JSON text, so property order and omitted unset values both count.
        Assert.Equal("""{"local":{"ApiKeyEnvVar":"K"}}""", json["Providers"]!.ToJsonString());
        var models = json["Models"]!.AsArray();
        Assert.Equal(2, models.Count);
        // Unset values are left out, Source is written as its name, and IsEnabled appears even
        // when true, as models[1] shows.
        Assert.Equal("""{"Id":"LOCAL/A","ContextWindowTokens":9,"Source":"UserConfig","IsEnabled":false}""", models[0]!.ToJsonString());
        Assert.Equal("""{"Id":"local/b","IsEnabled":true}""", models[1]!.ToJsonString());
    }
}
