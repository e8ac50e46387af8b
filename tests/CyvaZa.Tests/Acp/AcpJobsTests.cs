/*
 * Drives the ACP server end to end over an in-memory duplex stream and checks the mappings beneath
 * it. AcpPipe plays the client: it writes newline-delimited JSON-RPC, records every frame the
 * server sends and answers the server's own requests through a swappable Answer callback.
 * EchoChatClient plays the model and echoes the last user text, so a prompt in the XML tool-call
 * form makes the server run those tools and send their results back, which the echo answers with
 * "done". The wire-shape tests call the content, mode and model mappers directly.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CyvaZa.Acp.Protocol;
using CyvaZa.Acp.Registration;
using CyvaZa.Acp.Server;
using CyvaZa.Core.Config;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;
using CyvaZa.Core.Providers.Middleware;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;
using Nerdbank.Streams;

namespace CyvaZa.Tests.Acp;

/// <summary>
/// The ACP jobs as an IDE meets them: the test plays the client through <see cref="AcpPipe"/>,
/// the model is an <see cref="EchoChatClient"/>, so a prompt written as a tool call runs that tool.
/// </summary>
public sealed partial class AcpServerStreamTests
{
    /// <summary>
    /// For example, ToolCall("Bash", "&lt;command&gt;echo hi&lt;/command&gt;") gives
    /// "&lt;tool_call&gt;\n&lt;tool&gt;Bash&lt;/tool&gt;\n&lt;command&gt;echo
    /// hi&lt;/command&gt;\n&lt;/tool_call&gt;\n"; concatenated calls become several tool calls in
    /// one echoed answer.
    /// </summary>
    private static string ToolCall(string tool, string args) => $"<tool_call>\n<tool>{tool}</tool>\n{args}\n</tool_call>\n";

    /// <summary>
    /// The catalog lists "fake/other", so session/set_model may switch to it; the persister is
    /// passed through only when a test supplies one.
    /// </summary>
    private AcpServer NewServer(FakeFactory factory, IPermissionRulePersister? persister = null) =>
        new(new CyvaZaConfig { DefaultModel = "fake/model" }, factory, NullLoggerFactory.Instance, _work,
            persister, model_catalog: new ListedModels("fake/other"));

    [Fact]
    public async Task Initialize_agrees_on_version_1_and_refuses_an_older_one_and_authenticate_takes_only_the_offered_methods()
    {
        await using var server = NewServer(new FakeFactory());
        await using var pipe = new AcpPipe(server);
        // Authenticate then runs against a user config that exists but holds an empty object.
        Directory.CreateDirectory(Path.Combine(_home, ".cyvaza"));
        File.WriteAllText(Path.Combine(_home, ".cyvaza", "config.json"), "{}");

        // The client asks for version 2 and the reply carries 1, the version the server settles
        // on.
        var init = (await pipe.Call("initialize", new { protocolVersion = 2, clientCapabilities = new { } })).GetProperty("result");
        // Version 0 is refused with JSON-RPC invalid params (-32602) rather than downgraded.
        var too_old = await pipe.Call("initialize", new { protocolVersion = 0, clientCapabilities = new { } });
        // The first advertised auth method id is the one fed back to authenticate below; an id
        // that was not offered, such as "oauth", gets -32602.
        var offered = init.GetProperty("authMethods")[0].GetProperty("id").GetString();

        Assert.Equal(1, init.GetProperty("protocolVersion").GetInt32());
        Assert.Equal(-32602, too_old.GetProperty("error").GetProperty("code").GetInt32());
        Assert.True((await pipe.Call("authenticate", new { methodId = offered })).TryGetProperty("result", out _));
        Assert.Equal(-32602, (await pipe.Call("authenticate", new { methodId = "oauth" })).GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task Read_Write_and_Bash_go_to_a_client_that_offers_fs_and_terminal()
    {
        var model = new EchoChatClient();
        await using var server = NewServer(new FakeFactory(_ => model));
        await using var pipe = new AcpPipe(server);
        // Stands in for the IDE: reads return "from-ide", permission is granted once, the terminal
        // gets id "t1" and exits 0 with "ran-in-ide". Every other method, including the write and
        // terminal release, gets an empty object, which still counts as a result rather than
        // -32601.
        pipe.Answer = (method, _) => Task.FromResult<object?>(method switch
        {
            "fs/read_text_file" => new { content = "from-ide" },
            "session/request_permission" => new { outcome = new { outcome = "selected", optionId = "allow_once" } },
            "terminal/create" => new { terminalId = "t1" },
            "terminal/wait_for_exit" => new { exitCode = 0 },
            "terminal/output" => new { output = "ran-in-ide", truncated = false },
            _ => new { },
        });
        // The default ide_tools advertises file read, file write and terminal, so all three tools
        // are routed to the client.
        var session_id = await pipe.NewSession(_work);

        await pipe.Prompt(session_id, ToolCall("Read", "<file_path>a.txt</file_path>")
            + ToolCall("Write", "<file_path>b.txt</file_path>\n<content>bee</content>")
            + ToolCall("Bash", "<command>echo hi</command>"));

        // The relative "a.txt" reaches the client as an absolute path joined to the session cwd.
        Assert.Equal(Path.Combine(_work, "a.txt"), pipe.Requests("fs/read_text_file").Single().GetProperty("path").GetString());
        Assert.Equal("bee", pipe.Requests("fs/write_text_file").Single().GetProperty("content").GetString());
        Assert.Equal(_work, pipe.Requests("terminal/create").Single().GetProperty("cwd").GetString());
        // The terminal is released using the id the client handed out at create.
        Assert.Equal("t1", pipe.Requests("terminal/release").Single().GetProperty("terminalId").GetString());
        // The tool-results turn sent back to the model carries both client-supplied outputs.
        Assert.Contains(model.Heard, h => h.Contains("from-ide") && h.Contains("ran-in-ide"));
    }

    [Theory]
    [InlineData("allow_always")]
    [InlineData("reject_always")]
    public async Task Always_allow_or_reject_is_saved_to_the_user_config_and_holds_in_the_next_session(string option_id)
    {
        // The persister writes to the config.json under the test home, read back at the end.
        await using var server = NewServer(new FakeFactory(_ => new EchoChatClient()), new UserConfigPermissionPersister());
        await using var pipe = new AcpPipe(server);
        // Every server request gets the same option, so whichever permission prompt comes is
        // answered "always".
        pipe.Answer = (_, _) => Task.FromResult<object?>(new { outcome = new { outcome = "selected", optionId = option_id } });
        var bash = ToolCall("Bash", "<command>echo hi</command>");

        // With ide_tools off, Bash runs without the client's terminal but still asks for
        // permission.
        await pipe.Prompt(await pipe.NewSession(_work, ide_tools: false), bash);
        // A second session on the same connection, made without initializing again; it must obey
        // the rule saved by the first.
        await pipe.Prompt((await pipe.Call("session/new", new { cwd = _work, mcpServers = Array.Empty<object>() })).GetProperty("result").GetProperty("sessionId").GetString()!, bash);

        // Only the first session asked; the second was decided by the saved rule, for allow and
        // reject alike.
        Assert.Single(pipe.Requests("session/request_permission"));
        Assert.Contains("Bash(echo hi)", File.ReadAllText(Path.Combine(_home, ".cyvaza", "config.json")));
    }

    [Theory]
    [InlineData("blue", "<output>User responded: blue</output>")]
    [InlineData(null, "<output>User responded: </output>")] // the client answers -32601
    public async Task AskUserQuestion_asks_through_elicitation_and_the_answer_reaches_the_model(string? answer, string heard)
    {
        var model = new EchoChatClient();
        await using var server = NewServer(new FakeFactory(_ => model));
        await using var pipe = new AcpPipe(server);
        // With an answer, elicitation is accepted with that content; with none, null makes AcpPipe
        // reply -32601 and the tool reports an empty response.
        pipe.Answer = (method, _) => Task.FromResult<object?>(method == "elicitation/create" && answer is not null
            ? new { action = "accept", content = new { answer } } : null);

        await pipe.Prompt(await pipe.NewSession(_work), ToolCall("AskUserQuestion", "<question>Which colour?</question>"));

        Assert.Equal("Which colour?", pipe.Requests("elicitation/create").Single().GetProperty("message").GetString());
        // Traced for "blue": the tool result "<output>User responded: blue</output>" is in the
        // text the echo model heard.
        Assert.Contains(model.Heard, h => h.Contains(heard));
    }

    [Fact]
    public async Task A_loaded_session_replays_its_history_before_the_reply_and_runs_on_its_stored_model()
    {
        var factory = new FakeFactory(_ => new EchoChatClient());
        await using var server = NewServer(factory);
        await using var pipe = new AcpPipe(server);
        var session_id = await pipe.NewSession(_work);
        // Switching before the first prompt makes the stored model differ from the default
        // "fake/model".
        await pipe.Call("session/set_model", new { sessionId = session_id, modelId = "fake/other" });
        await pipe.Prompt(session_id, "hello");
        await pipe.Call("session/close", new { sessionId = session_id });
        // Marks where the load's frames start, so only the replay is inspected.
        var before_load = pipe.Frames.Count;

        await pipe.Call("session/load", new { sessionId = session_id, cwd = _work, mcpServers = Array.Empty<object>() });

        // The load reply has no "method", so taking frames while they have one keeps exactly the
        // notifications sent before that reply.
        var replay = pipe.Frames.Skip(before_load).TakeWhile(f => f.TryGetProperty("method", out _))
            .Select(f => f.GetProperty("params").GetProperty("update")).ToList();
        // Only updates carrying content are compared: the user's "hello" and then the echoed agent
        // "hello".
        Assert.Equal(new[] { "user_message_chunk hello", "agent_message_chunk hello" }, replay
            .Where(u => u.TryGetProperty("content", out _))
            .Select(u => u.GetProperty("sessionUpdate").GetString() + " " + u.GetProperty("content").GetProperty("text").GetString()));
        // The client made for the loaded session used the stored "fake/other", not the default.
        Assert.Equal("fake/other", factory.Created.Last());
    }

    [Fact]
    public async Task A_loaded_xml_mode_session_replays_its_text_and_tool_calls_but_not_the_markup_or_the_stored_results()
    {
        await using var server = NewServer(new FakeFactory(_ => new EchoChatClient()));
        await using var pipe = new AcpPipe(server);
        // Grants the Write once; with client file tools offered, the write request gets the same
        // non-null object, which counts as success.
        pipe.Answer = (_, _) => Task.FromResult<object?>(new { outcome = new { outcome = "selected", optionId = "allow_once" } });
        var session_id = await pipe.NewSession(_work);
        await pipe.Prompt(session_id, "Writing.\n" + ToolCall("Write", "<file_path>b.txt</file_path>\n<content>bee</content>"));
        await pipe.Call("session/close", new { sessionId = session_id });
        var before_load = pipe.Frames.Count;

        await pipe.Call("session/load", new { sessionId = session_id, cwd = _work, mcpServers = Array.Empty<object>() });

        var replay = pipe.Frames.Skip(before_load).TakeWhile(f => f.TryGetProperty("method", out _))
            .Select(f => f.GetProperty("params").GetProperty("update")).ToList();
        // Expected order: the user chunk (text not compared), the prose before the call, the call
        // titled by tool and path, the newline after the closing tag, then "done"; no second user
        // chunk appears for the stored tool results. The selector appends the title when present,
        // else the text for agent chunks, else nothing.
        Assert.Equal(new[] { "user_message_chunk", "agent_message_chunk Writing.\n", "tool_call Write b.txt", "agent_message_chunk \n", "agent_message_chunk done" }, replay
            .Where(u => u.GetProperty("sessionUpdate").GetString() is "user_message_chunk" or "agent_message_chunk" or "tool_call")
            .Select(u => u.GetProperty("sessionUpdate").GetString() + (u.TryGetProperty("title", out var title) ? " " + title.GetString()
                : u.GetProperty("sessionUpdate").GetString() == "agent_message_chunk" ? " " + u.GetProperty("content").GetProperty("text").GetString() : "")));
    }

    [Fact]
    public async Task A_read_from_an_offset_shows_its_line_in_the_tool_call_live_and_when_the_session_is_loaded()
    {
        // The file is read locally because the session below offers no client file tools.
        File.WriteAllText(Path.Combine(_work, "a.txt"), "one\ntwo\n");
        await using var server = NewServer(new FakeFactory(_ => new EchoChatClient()));
        await using var pipe = new AcpPipe(server);
        var session_id = await pipe.NewSession(_work, ide_tools: false);
        await pipe.Prompt(session_id, ToolCall("Read", "<file_path>a.txt</file_path>\n<offset>1</offset>"));
        await pipe.Call("session/close", new { sessionId = session_id });

        var loaded = await pipe.Call("session/load", new { sessionId = session_id, cwd = _work, mcpServers = Array.Empty<object>() });

        Assert.True(loaded.TryGetProperty("result", out _));
        Assert.Equal(new[] { 2, 2 }, pipe.Updates("tool_call").Select(u => u.GetProperty("locations")[0].GetProperty("line").GetInt32()));
    }

    [Fact]
    public async Task Set_mode_and_set_model_change_the_session_and_usage_counts_the_new_client()
    {
        // The model's id picks the reported input tokens: 7 for "fake/other", 100 otherwise, so
        // each usage update shows which client answered.
        await using var server = NewServer(new FakeFactory(model_id =>
            new CostTrackingChatClient(new EchoChatClient(input_tokens: model_id == "fake/other" ? 7 : 100), "ollama")));
        await using var pipe = new AcpPipe(server);
        var session_id = await pipe.NewSession(_work);
        await pipe.Prompt(session_id, "hi");

        await pipe.Call("session/set_mode", new { sessionId = session_id, modeId = "plan" });
        await pipe.Call("session/set_model", new { sessionId = session_id, modelId = "fake/other" });
        // In plan mode the Write is neither offered for permission nor sent to the client, as the
        // two empty assertions below show.
        await pipe.Prompt(session_id, ToolCall("Write", "<file_path>b.txt</file_path>\n<content>bee</content>"));

        Assert.Equal("plan", pipe.Updates("current_mode_update").Last().GetProperty("currentModeId").GetString());
        var options = pipe.Updates("config_option_update").Last().GetProperty("configOptions").EnumerateArray()
            .ToDictionary(o => o.GetProperty("id").GetString()!, o => o.GetProperty("currentValue").GetString());
        // The last config option update reflects both changes together.
        Assert.Equal(("plan", "fake/other"), (options["permission-mode"], options["model"]));
        Assert.Empty(pipe.Requests("session/request_permission"));
        Assert.Empty(pipe.Requests("fs/write_text_file"));
        // One usage update per turn: 100 from the default model before the switch, 7 after it.
        Assert.Equal(new[] { 100, 7 }, pipe.Updates("usage_update").Select(u => u.GetProperty("used").GetInt32()));
    }

    [Fact]
    public async Task A_session_set_to_a_configured_vision_model_takes_images_and_reports_that_models_context_window()
    {
        var model = new EchoChatClient();
        // Only "fake/other" is configured with vision and a 32768-token window, and the session is
        // switched to it before prompting.
        await using var server = new AcpServer(
            new CyvaZaConfig { DefaultModel = "fake/model", Models = [new ModelInfo { Id = "fake/other", SupportsVision = true, ContextWindowTokens = 32768 }] },
            new FakeFactory(_ => new CostTrackingChatClient(model, "ollama")), NullLoggerFactory.Instance, _work, model_catalog: new ListedModels("fake/other"));
        await using var pipe = new AcpPipe(server);
        var session_id = await pipe.NewSession(_work);
        await pipe.Call("session/set_model", new { sessionId = session_id, modelId = "fake/other" });

        // Called directly because Prompt sends only one text block; here an image precedes the
        // text.
        await pipe.Call("session/prompt", new { sessionId = session_id, prompt = new object[]
        {
            new { type = "image", data = "iVBORw0KGgo=", mimeType = "image/png" }, new { type = "text", text = "see" },
        } });

        // The image reaches the model as non-text content, so the text the echo hears is just
        // "see".
        Assert.Equal("see", model.Heard.Single());
        // The reported size comes from the switched model's configured context window.
        Assert.Equal(32768, pipe.Updates("usage_update").Single().GetProperty("size").GetInt32());
    }

    [Fact]
    public async Task Thought_level_reaches_the_model_as_its_reasoning_effort()
    {
        var model = new EchoChatClient();
        await using var server = NewServer(new FakeFactory(_ => model));
        await using var pipe = new AcpPipe(server);
        var session_id = await pipe.NewSession(_work);

        // The echo model records the last Reasoning it was given, so the next prompt shows the
        // mapping.
        await pipe.Call("session/set_config_option", new { sessionId = session_id, configId = "thought-level", value = "high" });
        await pipe.Prompt(session_id, "hi");

        Assert.Equal(ReasoningEffort.High, model.Reasoning?.Effort);
    }

    [Fact]
    public async Task Slash_commands_are_listed_and_answered_as_a_prompt_without_reaching_the_model()
    {
        var model = new EchoChatClient();
        await using var server = NewServer(new FakeFactory(_ => model));
        await using var pipe = new AcpPipe(server);
        var session_id = await pipe.NewSession(_work);

        // "/plan" switches mode; "/nope" is unknown but still ends the turn normally.
        await pipe.Prompt(session_id, "/plan");
        var unknown = await pipe.Prompt(session_id, "/nope");

        // The advertised commands arrive in one update, compared in order.
        Assert.Equal(["help", "mode", "plan", "model", "cost", "compact", "context"], pipe.Updates("available_commands_update").Single()
            .GetProperty("availableCommands").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        Assert.Equal("plan", pipe.Updates("current_mode_update").Last().GetProperty("currentModeId").GetString());
        Assert.Equal("end_turn", unknown.GetProperty("result").GetProperty("stopReason").GetString());
        // The unknown command is answered as an agent chunk starting with two spaces.
        Assert.StartsWith("  Unknown command: /nope", pipe.Updates("agent_message_chunk").Last().GetProperty("content").GetProperty("text").GetString());
        // Neither slash prompt reached the streaming model, the only call that records what it
        // heard.
        Assert.Empty(model.Heard);
    }

    [Fact]
    public async Task Session_cancel_ends_the_turn_cancelled_while_the_client_holds_a_write()
    {
        const string held = "fs/write_text_file";
        await using var server = NewServer(new FakeFactory(_ => new EchoChatClient()));
        await using var pipe = new AcpPipe(server);
        var session_id = await pipe.NewSession(_work);
        // Every request but the write is granted once. The write fires session/cancel and returns
        // a task that never completes, so the server's request to the client stays open while the
        // turn is cancelled.
        pipe.Answer = (method, call_params) =>
        {
            if (method != held)
                return Task.FromResult<object?>(new { outcome = new { outcome = "selected", optionId = "allow_once" } });
            _ = pipe.Notify("session/cancel", new { sessionId = session_id });
            return new TaskCompletionSource<object?>().Task;
        };

        var reply = await pipe.Prompt(session_id, ToolCall("Write", "<file_path>b.txt</file_path>\n<content>bee</content>"));

        Assert.Equal("cancelled", reply.GetProperty("result").GetProperty("stopReason").GetString());
        // Named by its JSON-RPC id, which follows the permission request's.
        var held_id = pipe.Frames.Single(f => f.TryGetProperty("method", out var m) && m.GetString() == held).GetProperty("id").GetInt64();
        // The cancel_request may arrive after the prompt reply, so this polls until it has been
        // read.
        await pipe.Until(() => pipe.Notifications("$/cancel_request").Any());
        // The server cancels exactly the request the client was still holding.
        Assert.Equal(held_id, pipe.Notifications("$/cancel_request").Single().GetProperty("requestId").GetInt64());
    }

    [Fact]
    public void Registration_adds_and_removes_cyvaza_keeping_other_entries_and_backs_up_an_unreadable_file()
    {
        var zed = Path.Combine(_home, ".config", "zed", "settings.json");
        var jetbrains = Path.Combine(_home, ".jetbrains", "acp.json");
        Directory.CreateDirectory(Path.GetDirectoryName(zed)!);
        Directory.CreateDirectory(Path.GetDirectoryName(jetbrains)!);
        // A settings file with a comment and trailing comma, plus another entry that must survive
        // registration.
        File.WriteAllText(zed, """
            { // mine
              "theme": "One", "agent_servers": { "other": { "command": "x" } }, }
            """);
        // Unparseable content, which registration backs up to a .bak file before writing its own.
        File.WriteAllText(jetbrains, "{not json");

        // Each register call returns the path of the file it wrote.
        Assert.Equal((zed, jetbrains), (AcpRegistration.RegisterZed(), AcpRegistration.RegisterJetBrains()));
        Assert.True(AcpRegistration.IsRegisteredZed() && AcpRegistration.IsRegisteredJetBrains());
        Assert.Equal("{not json", File.ReadAllText(jetbrains + ".bak"));
        AcpRegistration.UnregisterZed();
        AcpRegistration.UnregisterJetBrains();

        Assert.False(AcpRegistration.IsRegisteredZed() || AcpRegistration.IsRegisteredJetBrains());
        // Parsing with default options rejects comments and trailing commas, so this also shows
        // the file was rewritten as strict JSON with the other keys kept.
        var kept = JsonDocument.Parse(File.ReadAllText(zed)).RootElement;
        Assert.Equal("One", kept.GetProperty("theme").GetString());
        Assert.Equal("x", kept.GetProperty("agent_servers").GetProperty("other").GetProperty("command").GetString());
    }

    /// <summary>
    /// The model: answers the last user text back, so a prompt in CyvaZa's XML tool-call form runs
    /// those tools; a tool-results message is answered "done". Heard keeps every user text it was
    /// sent; each answer reports <c>input_tokens</c>. A non-streaming call (the title) answers "Title".
    /// </summary>
    private sealed class EchoChatClient(int input_tokens = 10) : IChatClient
    {
        public ConcurrentQueue<string> Heard { get; } = new();
        public ReasoningOptions? Reasoning { get; private set; }

        /// <summary>
        /// The non-streaming call answers "Title" and records nothing, so Heard holds only
        /// streaming turns.
        /// </summary>
        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
            => Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, "Title")));

        public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Throws if no user message was sent; each turn in these tests has one.
            var last = messages.Last(m => m.Role == ChatRole.User).Text;
            Heard.Enqueue(last);
            // Overwritten on every streaming call, so the last turn's options win.
            Reasoning = options?.Reasoning;
            // Makes the enumeration genuinely asynchronous before the first update is yielded.
            await Task.Yield();
            // Tool results come as a user message starting "[Tool Results]"; answering "done"
            // holds no tool call, so the server's tool loop stops after one round.
            yield return new ChatResponseUpdate(ChatRole.Assistant, last.StartsWith("[Tool Results]") ? "done" : last);
            // A separate usage-only update carrying the configured input token count.
            yield return new ChatResponseUpdate { Contents = [new UsageContent(new UsageDetails { InputTokenCount = input_tokens, OutputTokenCount = 1 })] };
        }

        public object? GetService(Type serviceType, object? serviceKey = null) => null;
        public void Dispose() { }
    }

    /// <summary>The provider model catalog handed to the server, listing <c>models</c>.</summary>
    private sealed class ListedModels(params string[] models) : IProviderModelCatalog
    {
        /// <summary>
        /// No detailed model info; only the bare id list below is offered.
        /// </summary>
        public Task<IReadOnlyList<ModelInfo>?> ListModelsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<ModelInfo>?>(null);
        public Task<IReadOnlyList<string>?> ListAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<string>?>(models);
        public void InvalidateCache() { }
    }
}

/// <summary>
/// The IDE's end of a duplex pipe to <see cref="AcpServer"/>'s stream entry: sends requests and
/// notifications, answers the server's requests through <see cref="Answer"/> (null → -32601, a
/// task that never ends holds the request), and keeps every frame it read, in order.
/// </summary>
internal sealed class AcpPipe : IAsyncDisposable
{
    /// <summary>
    /// Bounds every wait in the pipe to 30 seconds, and disposal cancels it to stop the server and
    /// the reader.
    /// </summary>
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(30));
    private readonly StreamWriter _writer;
    /// <summary>
    /// Calls, notifications and replies to server requests can write at once; without the lock
    /// their JSON lines could interleave and break framing.
    /// </summary>
    private readonly SemaphoreSlim _write_lock = new(1, 1);
    /// <summary>
    /// Calls awaiting a response, keyed by the JSON-RPC id they were sent with.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly List<JsonElement> _frames = [];
    private readonly Task _run;
    private readonly Task _read;
    /// <summary>
    /// Incremented before use, so the first id sent is 1.
    /// </summary>
    private int _next_id;

    public AcpPipe(AcpServer server)
    {
        // One stream per side; the server reads and writes the same end.
        var (client_stream, server_stream) = FullDuplexStream.CreatePair();
        _run = server.RunAsync(server_stream, server_stream, _cts.Token);
        // AutoFlush sends each line at once, and "\n" endings keep every message one line.
        _writer = new StreamWriter(client_stream) { AutoFlush = true, NewLine = "\n" };
        var reader = new StreamReader(client_stream);
        _read = Task.Run(async () =>
        {
            // Ends when the server's end closes; cancellation instead throws, which DisposeAsync
            // swallows.
            while (await reader.ReadLineAsync(_cts.Token) is { } line)
            {
                // Cloned so the element stays usable apart from the parsed document.
                var frame = JsonDocument.Parse(line).RootElement.Clone();
                lock (_frames)
                    _frames.Add(frame);
                // A frame without an id leaves the default element, whose ValueKind is Undefined.
                var id = frame.TryGetProperty("id", out var id_element) ? id_element : default;
                if (frame.TryGetProperty("method", out var method))
                {
                    // A server request is answered without awaiting, so a held answer (a
                    // never-ending task) does not stop reading the frames that follow; a method
                    // without an id is a notification and is only recorded.
                    if (id.ValueKind != JsonValueKind.Undefined)
                        _ = ReplyAsync(id, method.GetString()!, frame.GetProperty("params"));
                }
                else if (_pending.TryRemove(id.GetInt32(), out var reply))
                    reply.SetResult(frame);
            }
        });
    }

    /// <summary>The frames read so far, in order.</summary>
    public List<JsonElement> Frames
    {
        // Returns a copy taken under the lock, so callers may enumerate while the reader keeps
        // adding.
        get { lock (_frames) return _frames.ToList(); }
    }

    /// <summary>
    /// By default every server request gets null, which ReplyAsync turns into -32601.
    /// </summary>
    public Func<string, JsonElement, Task<object?>> Answer { get; set; } = (_, _) => Task.FromResult<object?>(null);

    public async Task<JsonElement> Call(string method, object call_params)
    {
        // Registered before sending so even an immediate response finds its completion source.
        var id = Interlocked.Increment(ref _next_id);
        // Keeps the awaiting test's continuation off the reader loop, which would otherwise stall
        // reading until that code yields.
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = reply;
        await Send(new { jsonrpc = "2.0", id, method, @params = call_params });
        // A response that never comes fails the test when the pipe's token is cancelled.
        return await reply.Task.WaitAsync(_cts.Token);
    }

    public Task Notify(string method, object call_params) => Send(new { jsonrpc = "2.0", method, @params = call_params });

    public async Task<string> NewSession(string cwd, bool ide_tools = true)
    {
        // Each call initializes again with version 1; ide_tools sets the file read, file write and
        // terminal capabilities together.
        await Call("initialize", new
        {
            protocolVersion = 1,
            clientCapabilities = new { fs = new { readTextFile = ide_tools, writeTextFile = ide_tools }, terminal = ide_tools },
        });
        // Opened in cwd with no MCP servers; only the new session id is returned.
        var created = await Call("session/new", new { cwd, mcpServers = Array.Empty<object>() });
        return created.GetProperty("result").GetProperty("sessionId").GetString()!;
    }

    public Task<JsonElement> Prompt(string session_id, string text) =>
        Call("session/prompt", new { sessionId = session_id, prompt = new[] { new { type = "text", text } } });

    /// <summary>The params of the server's requests or notifications named <c>method</c>.</summary>
    public List<JsonElement> Requests(string method) => Messages(method, with_id: true);

    /// <summary>
    /// Same method filter as Requests but keeps only frames without an id.
    /// </summary>
    public List<JsonElement> Notifications(string method) => Messages(method, with_id: false);

    /// <summary>The session/update payloads of one kind, in order.</summary>
    public List<JsonElement> Updates(string kind) => Notifications("session/update")
        .Select(p => p.GetProperty("update"))
        .Where(u => u.GetProperty("sessionUpdate").GetString() == kind)
        .ToList();

    /// <summary>
    /// Polls every 10 ms until the condition holds or the pipe's token cancels.
    /// </summary>
    public async Task Until(Func<bool> condition)
    {
        while (!condition())
            await Task.Delay(10, _cts.Token);
    }

    private List<JsonElement> Messages(string method, bool with_id)
    {
        // The id test separates requests from notifications that share a method name.
        return Frames
            .Where(f => f.TryGetProperty("method", out var m) && m.GetString() == method && f.TryGetProperty("id", out _) == with_id)
            .Select(f => f.GetProperty("params"))
            .ToList();
    }

    private async Task ReplyAsync(JsonElement id, string method, JsonElement call_params)
    {
        var result = await Answer(method, call_params);
        // The error and result objects are different anonymous types, hence the cast to object to
        // unify the conditional; both echo the request's id.
        await Send(result is null
            ? new { jsonrpc = "2.0", id, error = new { code = -32601, message = "Method not found: " + method } }
            : (object)new { jsonrpc = "2.0", id, result });
    }

    private async Task Send(object message)
    {
        await _write_lock.WaitAsync(_cts.Token);
        try { await _writer.WriteLineAsync(JsonSerializer.Serialize(message)); }
        finally { _write_lock.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels before awaiting, so the server run and the read loop are told to stop first.
        _cts.Cancel();
        await _run;
        // The read loop ends by cancellation, so that exception is expected and ignored.
        try { await _read; } catch (OperationCanceledException) { }
    }
}

/// <summary>
/// The rules under the jobs: prompt blocks to model content, resource links, mode and model ids.
/// </summary>
public sealed partial class AcpWireShapeTests
{
    /// <summary>
    /// Each row traced to the text or data the model receives: an image becomes data when vision is
    /// on, and otherwise a placeholder; malformed base64 becomes a placeholder; a text resource
    /// gets a "--- uri ---" header; an image blob becomes data; another blob is named with its
    /// type; a link names uri, name and size; audio is a placeholder.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"image","data":"AQID","mimeType":"image/png"}""", true, "data image/png 3")]
    [InlineData("""{"type":"image","data":"AQID","mimeType":"image/png"}""", false, "[image attached but model does not support vision]")]
    [InlineData("""{"type":"image","data":"not base64!","mimeType":"image/png"}""", true, "[image attached but base64 payload was malformed]")]
    [InlineData("""{"type":"resource","resource":{"uri":"file:///r.txt","text":"body"}}""", true, "--- file:///r.txt ---\nbody")]
    [InlineData("""{"type":"resource","resource":{"uri":"file:///r.png","mimeType":"image/png","blob":"AQID"}}""", true, "data image/png 3")]
    [InlineData("""{"type":"resource","resource":{"uri":"file:///r.pdf","mimeType":"application/pdf","blob":"AQID"}}""", true, "[embedded resource: file:///r.pdf (application/pdf)]")]
    [InlineData("""{"type":"resource_link","uri":"file:///l.txt","name":"l.txt","size":5}""", true, "[file: file:///l.txt name=l.txt (5 bytes)]")]
    [InlineData("""{"type":"audio","data":"AQID","mimeType":"audio/wav"}""", true, "[audio attached — not yet routed to provider]")]
    public void Prompt_blocks_map_to_what_the_model_is_sent(string block_json, bool vision, string expected)
    {
        var block = JsonSerializer.Deserialize<ContentBlock>(block_json, Options)!;

        // Every block shown maps to exactly one content item.
        var content = Assert.Single(AcpContentMapper.ToChatMessage([block], vision).Contents);

        Assert.Equal(expected, content is DataContent data ? $"data {data.MediaType} {data.Data.Length}" : ((TextContent)content).Text);
    }

    [Fact]
    public void A_prompt_without_usable_content_is_refused()
    {
        // A message with only empty text has nothing to send, so the mapper throws instead of
        // sending it.
        Assert.Throws<ArgumentException>(() => AcpContentMapper.ToChatMessage([new TextContentBlock("")], true));
    }

    /// <summary>
    /// Only local paths, given as a file URI or a bare path, are read through the fetcher, and only
    /// when the client offers reads; a web URI, an image type or 1000 bytes over the 100-byte limit
    /// stay links.
    /// </summary>
    [Theory]
    [InlineData("file:///w/a.txt", null, null, true, "/w/a.txt")]
    [InlineData("/w/a.txt", null, null, true, "/w/a.txt")]
    [InlineData("file:///w/a.txt", null, null, false, null)]
    [InlineData("https://example.com/a.txt", null, null, true, null)]
    [InlineData("file:///w/a.png", "image/png", null, true, null)]
    [InlineData("file:///w/a.txt", null, 1000L, true, null)]
    public async Task Resource_links_are_read_through_the_client_when_it_offers_reads(string uri, string? mime, long? size, bool fs_read, string? read_path)
    {
        var fetcher = new EchoFetcher();

        var blocks = await AcpContentMapper.ResolveResourceLinksAsync(
            [new ResourceLinkContentBlock(uri, MimeType: mime, Size: size)], fetcher, fs_read, "s1", max_inline_bytes: 100, CancellationToken.None);

        if (read_path is null)
            Assert.IsType<ResourceLinkContentBlock>(Assert.Single(blocks));
        else
            Assert.Equal("read " + read_path, Assert.IsType<EmbeddedResourceContentBlock>(Assert.Single(blocks)).Resource.Text);
    }

    [Theory]
    [InlineData(PermissionMode.Default, "default")]
    [InlineData(PermissionMode.AcceptEdits, "accept_edits")]
    [InlineData(PermissionMode.Plan, "plan")]
    [InlineData(PermissionMode.Auto, "auto")]
    public void Mode_ids_map_both_ways(PermissionMode mode, string id)
    {
        Assert.Equal(id, AcpModeCatalog.ToAcpId(mode));
        Assert.Equal(mode, AcpModeCatalog.FromAcpId(id));
        // Matching is exact, so the enum's capitalised names such as "Plan" map to no mode.
        Assert.Null(AcpModeCatalog.FromAcpId(mode.ToString())); // the enum's names are no ids
    }

    [Theory]
    [InlineData("local/stub-model", true)]   // the current model, any case
    [InlineData("anthropic/claude-haiku-4-5", true)]
    [InlineData("local/small", true)]        // listed by the configured providers
    [InlineData("local/unknown", false)]
    public void Known_models_are_the_current_curated_and_provider_listed_ones(string model_id, bool known)
    {
        // The current model, given as "LOCAL/stub-model", is matched regardless of case; other ids
        // must be curated or in the provider list.
        Assert.Equal(known, AcpModelCatalog.IsKnownModel(model_id, "LOCAL/stub-model", ["local/small"]));
    }

    [Fact]
    public void The_model_option_lists_a_custom_current_model_first()
    {
        // A current model that is neither curated nor listed still comes first, and
        // provider-listed ids go at the end.
        var option = AcpModelCatalog.BuildModelConfigOption("local/stub-model", new CyvaZaConfig(), ["lr-ai-gateway/m"]);

        Assert.Equal("local/stub-model", option.CurrentValue);
        Assert.Equal("local/stub-model", option.Options![0].Value);
        Assert.Equal("lr-ai-gateway/m", option.Options[^1].Value);
    }

    [Fact]
    public void The_model_option_lists_a_curated_current_model_whose_provider_has_no_key()
    {
        // The curated current model is listed with its display name although no key is configured
        // for its provider.
        var option = AcpModelCatalog.BuildModelConfigOption("openai/gpt-5", new CyvaZaConfig());

        Assert.Contains(option.Options!, o => o.Value == "openai/gpt-5" && o.Name == "GPT-5");
    }

    private sealed class EchoFetcher : IFileFetcher
    {
        /// <summary>
        /// Returns "read " plus the path so tests can see which path was read.
        /// </summary>
        public Task<string> ReadAsync(string session_id, string path, CancellationToken cancellation_token) => Task.FromResult("read " + path);
    }
}
