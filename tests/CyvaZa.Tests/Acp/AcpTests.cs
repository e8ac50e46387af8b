/*
 * Runs the ACP server end to end and checks its JSON wire shapes. AcpServerStreamTests points HOME
 * at a fresh temporary directory, starts the server on one end of a duplex stream and plays the
 * IDE on the other, writing one JSON-RPC request per line and reading frames until the reply with
 * the same id. Fake chat clients control timing and content. The checks cover the order of replies
 * and updates, the order of tool announcements and permission requests, and how cancelling a held
 * client request ends the turn. AcpWireShapeTests serializes protocol records with the server's
 * formatter options and compares the exact JSON text.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyvaZa.Acp.Protocol;
using CyvaZa.Acp.Server;
using CyvaZa.Core.Config;
using CyvaZa.Core.Providers;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;
using Nerdbank.Streams;
using StreamJsonRpc;

namespace CyvaZa.Tests.Acp;

/// <summary>
/// A prompt through the server's stream entry: the test plays the IDE on one end of a duplex pipe.
/// </summary>
public sealed partial class AcpServerStreamTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own home and work
    /// directories.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("cyvaza-acp-home").FullName;
    private readonly string _work = Directory.CreateTempSubdirectory("cyvaza-acp-work").FullName;
    /// <summary>
    /// Kept so Dispose can put the process-wide HOME back after the test.
    /// </summary>
    private readonly string? _old_home = Environment.GetEnvironmentVariable("HOME");

    /// <summary>
    /// Anything the server resolves from HOME during the test lands in the temporary home rather
    /// than the real one.
    /// </summary>
    public AcpServerStreamTests() => Environment.SetEnvironmentVariable("HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _old_home);
        // Cleanup errors from IOException are swallowed, so a directory that is still in use does
        // not fail a test that has already passed.
        try { Directory.Delete(_home, true); Directory.Delete(_work, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Prompt_reply_comes_after_the_turns_message_chunks_and_does_not_wait_for_the_title()
    {
        // Bytes written to one stream of the pair are read from the other, so the test and the
        // server talk without a process or a socket.
        var (client_stream, server_stream) = FullDuplexStream.CreatePair();
        var config = new CyvaZaConfig { DefaultModel = "fake/model" };
        var title_gate = new TaskCompletionSource();
        // The factory ignores the model id and gives every client it makes the same gate.
        await using var server = new AcpServer(config, new FakeFactory(_ => new FakeChatClient(title_gate.Task)), NullLoggerFactory.Instance, _work);
        // Bounds every read and delay below, so a server that never answers fails the test after
        // 30 seconds instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Not awaited here: the server loop runs while the test talks to it, reading and writing
        // the same stream.
        var run = server.RunAsync(server_stream, server_stream, cts.Token);

        var reader = new StreamReader(client_stream);
        // AutoFlush sends each request as soon as it is written, and the "\n" newline makes each
        // request exactly one line.
        var writer = new StreamWriter(client_stream) { AutoFlush = true, NewLine = "\n" };
        var frames = new List<JsonElement>();

        // Sends a request and collects every frame up to and including its reply. Reading late
        // lets the pipe fill, so the server's update sender stalls behind a large update while the
        // turn ends: the later updates are then still queued when the reply is ready.
        async Task<JsonElement> Call(int id, string method, object call_params, int read_delay_ms = 0)
        {
            // Anonymous objects serialize to the JSON-RPC envelope; "@params" is needed because
            // "params" is a C# keyword.
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = call_params }));
            await Task.Delay(read_delay_ms, cts.Token);
            while (true)
            {
                // A null line means the server closed its end, which ends the test with
                // EndOfStreamException.
                var line = await reader.ReadLineAsync(cts.Token) ?? throw new EndOfStreamException();
                // Clone detaches the element from its JsonDocument, so the element kept in frames
                // stays valid on its own.
                var frame = JsonDocument.Parse(line).RootElement.Clone();
                frames.Add(frame);
                // A request from the server can also carry a numeric id. The missing "method"
                // property is what marks a frame as the reply, so a server request with the same
                // id is not taken for it.
                if (frame.TryGetProperty("id", out var frame_id) && frame_id.ValueKind == JsonValueKind.Number
                    && frame_id.GetInt32() == id && !frame.TryGetProperty("method", out _))
                    return frame;
            }
        }

        // The server must answer with the protocol version the client asked for, here 1.
        var init = await Call(1, "initialize", new { protocolVersion = 1, clientCapabilities = new { } });
        Assert.Equal(1, init.GetProperty("result").GetProperty("protocolVersion").GetInt32());
        // The returned sessionId addresses the prompt below.
        var session_id = (await Call(2, "session/new", new { cwd = _work, mcpServers = Array.Empty<object>() }))
            .GetProperty("result").GetProperty("sessionId").GetString();
        // The 500 ms pause before reading lets the 300,000-character chunk fill the pipe, which is
        // the situation the helper's comment describes.
        var reply = await Call(3, "session/prompt", new { sessionId = session_id, prompt = new[] { new { type = "text", text = "hi" } } }, read_delay_ms: 500);
        Assert.Equal("end_turn", reply.GetProperty("result").GetProperty("stopReason").GetString());

        // Call stops reading at the reply, so every update collected here arrived before it.
        var updates = frames
            .Where(f => f.TryGetProperty("method", out var m) && m.GetString() == "session/update")
            .Select(f => f.GetProperty("params").GetProperty("update"))
            .ToList();
        // Joins the chunk texts in arrival order, and only those collected before the reply.
        var text = string.Concat(updates
            .Where(u => u.GetProperty("sessionUpdate").GetString() == "agent_message_chunk")
            .Select(u => u.GetProperty("content").GetProperty("text").GetString()));
        // Equality with all four parts shows that every chunk, including the large last one,
        // reached the client before the reply.
        Assert.Equal(string.Concat(FakeChatClient.Parts), text);

        // The title is still being generated when the reply comes; its update follows.
        title_gate.SetResult();
        // Skips any other frames until the first update that carries a title.
        while (true)
        {
            var line = await reader.ReadLineAsync(cts.Token) ?? throw new EndOfStreamException();
            var frame = JsonDocument.Parse(line).RootElement;
            if (frame.TryGetProperty("params", out var late) && late.TryGetProperty("update", out var update)
                && update.TryGetProperty("title", out var title))
            {
                Assert.Equal("Greeting", title.GetString());
                break;
            }
        }

        // Cancelling stops the server loop. Awaiting it makes the test end only after the loop has
        // stopped, and an exception from the loop fails the test.
        cts.Cancel();
        await run;
    }

    [Fact]
    public async Task Each_tool_call_is_announced_before_its_permission_is_asked()
    {
        await using var server = NewServer(new FakeFactory(_ => new EchoChatClient()));
        await using var pipe = new AcpPipe(server);
        // Every request the server sends gets the same allow_once selection, so all five writes
        // are permitted.
        pipe.Answer = (_, _) => Task.FromResult<object?>(new { outcome = new { outcome = "selected", optionId = "allow_once" } });
        var session_id = await pipe.NewSession(_work, ide_tools: false);

        // One prompt holding five Write calls, to files w1.txt through w5.txt.
        await pipe.Prompt(session_id, string.Concat(Enumerable.Range(1, 5).Select(i => ToolCall("Write", $"<file_path>w{i}.txt</file_path>\n<content>x</content>"))));

        // Reduces the server's frames to "call id" for tool_call updates and "ask id" for
        // permission requests carrying params.toolCall. Any other frame becomes null and is
        // dropped by OfType.
        var met = pipe.Frames.Where(f => f.TryGetProperty("method", out _)).Select(f => f.GetProperty("params")).Select(p =>
            p.TryGetProperty("toolCall", out var asked) ? "ask " + asked.GetProperty("toolCallId").GetString()
            : p.TryGetProperty("update", out var u) && u.GetProperty("sessionUpdate").GetString() == "tool_call" ? "call " + u.GetProperty("toolCallId").GetString()
            : null).OfType<string>();
        // The expected order strictly alternates, with ids numbered from 0. For example, "call
        // xml_0" then "ask xml_0" must both come before "call xml_1".
        Assert.Equal(Enumerable.Range(0, 5).SelectMany(i => new[] { $"call xml_{i}", $"ask xml_{i}" }), met);
    }

    [Theory]
    [InlineData("session/request_permission")]
    [InlineData("terminal/wait_for_exit")]
    public async Task Session_cancel_gives_up_a_held_request_with_cancel_request_and_ends_cancelled(string held)
    {
        await using var server = NewServer(new FakeFactory(_ => new EchoChatClient()));
        await using var pipe = new AcpPipe(server);
        var session_id = await pipe.NewSession(_work);
        // When the server sends the held method, the client fires session/cancel and never
        // answers, so that server request stays open while the turn is cancelled.
        pipe.Answer = (method, call_params) =>
        {
            if (method == held)
            {
                // Discarded rather than awaited, so the cancel goes out while this handler is
                // still returning.
                _ = pipe.Notify("session/cancel", new { sessionId = session_id });
                return new TaskCompletionSource<object?>().Task;
            }
            // The other requests get canned answers so the Bash call gets as far as the held step:
            // permission allowed, terminal "t1" created, empty output.
            return Task.FromResult<object?>(method switch
            {
                "session/request_permission" => new { outcome = new { outcome = "selected", optionId = "allow_once" } },
                "terminal/create" => new { terminalId = "t1" },
                "terminal/output" => new { output = "", truncated = false },
                _ => new { },
            });
        };

        var reply = await pipe.Prompt(session_id, ToolCall("Bash", "<command>sleep 5</command>"));

        // The turn's stop reason must be "cancelled", not an error.
        Assert.Equal("cancelled", reply.GetProperty("result").GetProperty("stopReason").GetString());
        // The cancel notice may come after the prompt reply, so the test waits for it before
        // checking it.
        await pipe.Until(() => pipe.Notifications("$/cancel_request").Any());
        // The notice must name the JSON-RPC id of the request that was left unanswered.
        Assert.Equal(RequestId(pipe, held), pipe.Notifications("$/cancel_request").Single().GetProperty("requestId").GetInt64());
        Assert.Empty(pipe.Notifications("$/cancelRequest")); // StreamJsonRpc's own, which an ACP client does not know
        if (held == "terminal/wait_for_exit")
            Assert.Single(pipe.Requests("terminal/release")); // the command was still killed and released
    }

    [Fact]
    public async Task A_tool_call_whose_client_request_the_client_cancels_ends_cancelled()
    {
        await using var server = NewServer(new FakeFactory(_ => new EchoChatClient()));
        await using var pipe = new AcpPipe(server);
        var session_id = await pipe.NewSession(_work);
        // Each request the server sends is cancelled at once by the client through
        // $/cancel_request and is never answered.
        pipe.Answer = (method, call_params) =>
        {
            _ = pipe.Notify("$/cancel_request", new { requestId = RequestId(pipe, method) });
            return new TaskCompletionSource<object?>().Task;
        };

        var reply = await pipe.Prompt(session_id, ToolCall("Read", "<file_path>a.txt</file_path>"));

        Assert.Equal("cancelled", reply.GetProperty("result").GetProperty("stopReason").GetString());
        // The tool call's last status update must also read "cancelled".
        Assert.Equal("cancelled", pipe.Updates("tool_call_update").Last().GetProperty("status").GetString());
    }

    /// <summary>The JSON-RPC id of the server's last request named <c>method</c>.</summary>
    private static long RequestId(AcpPipe pipe, string method) =>
        pipe.Frames.Last(f => f.TryGetProperty("method", out var m) && m.GetString() == method && f.TryGetProperty("id", out _)).GetProperty("id").GetInt64();

    /// <summary>Makes FakeChatClient, or the client <c>create</c> makes; Created lists the models
    /// asked for.</summary>
    private sealed class FakeFactory(Func<string, IChatClient>? create = null) : IChatClientFactory
    {
        /// <summary>
        /// Records every model id passed to Create, in call order.
        /// </summary>
        public List<string> Created { get; } = [];

        public IChatClient Create(string model_id)
        {
            Created.Add(model_id);
            // With no create function, or when it returns null, a plain FakeChatClient with no
            // gate is used.
            return create?.Invoke(model_id) ?? new FakeChatClient();
        }

        public void DisposeClient(IChatClient client) => client.Dispose();
    }

    /// <summary>Streams Parts, the last larger than the pipes hold; a non-streaming call (the title)
    /// answers "Greeting" once <c>title_gate</c> has ended.</summary>
    private sealed class FakeChatClient(Task? title_gate = null) : IChatClient
    {
        /// <summary>
        /// Three short parts followed by a 300,000-character part.
        /// </summary>
        public static readonly string[] Parts = ["Hello", ", ", "world", new string('.', 300_000)];

        public async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        {
            // Without a gate the call returns at once. With one, it waits until the gate completes
            // or the token is cancelled.
            await (title_gate ?? Task.CompletedTask).WaitAsync(cancellationToken);
            return new ChatResponse(new ChatMessage(ChatRole.Assistant, "Greeting"));
        }

        public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var part in Parts)
            {
                // The 20 ms pause before each part makes the updates arrive over time rather than
                // all at once.
                await Task.Delay(20, cancellationToken);
                yield return new ChatResponseUpdate(ChatRole.Assistant, part);
            }
        }

        public object? GetService(Type serviceType, object? serviceKey = null) => null;
        public void Dispose() { }
    }
}

/// <summary>
/// Shapes a client parses; the options are the server's: its formatter's, nulls left out.
/// </summary>
public sealed partial class AcpWireShapeTests
{
    /// <summary>
    /// Built once and shared by every test in the class.
    /// </summary>
    private static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // StreamJsonRpc's SystemTextJsonFormatter options, so these tests see the same naming and
        // converters as the server.
        var options = new SystemTextJsonFormatter().JsonSerializerOptions;
        // Null properties are left out of the JSON, which is how optional fields must look on the
        // wire.
        options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        return options;
    }

    [Fact]
    public void Permission_outcomes_round_trip_tagged_by_outcome()
    {
        const string selected = """{"outcome":{"outcome":"selected","optionId":"allow_always"}}""";
        // Compared as exact strings, so property names, order and the nested "outcome" tag all
        // have to match.
        Assert.Equal(selected, JsonSerializer.Serialize(new RequestPermissionResult(new SelectedPermissionOutcome("allow_always")), Options));
        var read = JsonSerializer.Deserialize<RequestPermissionResult>(selected, Options)!;
        Assert.Equal("allow_always", Assert.IsType<SelectedPermissionOutcome>(read.Outcome).OptionId);

        const string cancelled = """{"outcome":{"outcome":"cancelled"}}""";
        Assert.Equal(cancelled, JsonSerializer.Serialize(new RequestPermissionResult(new CancelledPermissionOutcome()), Options));
        Assert.IsType<CancelledPermissionOutcome>(JsonSerializer.Deserialize<RequestPermissionResult>(cancelled, Options)!.Outcome);

        // An unknown tag value such as "maybe" fails deserialization instead of producing some
        // outcome.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<PermissionOutcome>("""{"outcome":"maybe"}""", Options));
    }

    [Theory]
    [InlineData("""{"sessionUpdate":"agent_message_chunk","content":{"type":"text","text":"hi"},"messageId":"m1"}""")]
    [InlineData("""{"sessionUpdate":"tool_call","toolCallId":"t1","title":"Write a.txt","kind":"edit","status":"pending","rawInput":{"file_path":"a.txt"}}""")]
    [InlineData("""{"sessionUpdate":"tool_call_update","toolCallId":"t1","status":"completed","content":[{"type":"diff","path":"/w/a.txt","oldText":"a","newText":"b"}]}""")]
    [InlineData("""{"sessionUpdate":"plan","entries":[{"content":"Write tests","priority":"high","status":"pending"}]}""")]
    [InlineData("""{"sessionUpdate":"usage_update","used":10,"size":100,"cost":{"amount":0.5,"currency":"USD"}}""")]
    [InlineData("""{"sessionUpdate":"session_info_update","title":"T"}""")]
    public void Session_updates_round_trip_in_the_client_shape(string update_json)
    {
        // With the $$ raw string, single braces stay literal JSON and only {{update_json}} is
        // interpolated.
        var wire = $$"""{"sessionId":"s1","update":{{update_json}}}""";
        var read = JsonSerializer.Deserialize<SessionUpdateParams>(wire, Options)!;
        Assert.Equal("s1", read.SessionId);
        // Writing the parsed value back must give the exact input text, so the order of fields,
        // their casing and the omitted nulls are all checked.
        Assert.Equal(wire, JsonSerializer.Serialize(read, Options));
    }
}
