/*
 * Follows a model's tool call through AgentLoop. A ScriptedChatClient answers with a call, either
 * as XML text or as a function call, AgentLoop runs it through ToolExecutor, and the next request
 * must carry the tool's result. One test renders a turn with parallel Read and Agent calls through
 * AgentEventBridge and ChatRenderer into a captured console, to check that each call's output sits
 * under its own header. Another test checks that AgentLoop.ConvertParameters turns XML string
 * values into JSON of the schema's types.
 */
using System.Text.Json;
using CyvaZa.Core.Agent;
using CyvaZa.Core.Config;
using CyvaZa.Core.SubAgents;
using CyvaZa.Core.Tools;
using CyvaZa.Core.Tools.BuiltIn;
using CyvaZa.Tui.Rendering;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;
using Spectre.Console;

namespace CyvaZa.Tests.Tools;

/// <summary>How a model's tool call reaches a tool in either invocation mode.</summary>
public sealed class ToolTurnTests
{
    /// <summary>
    /// Keeps a clone of its input, which stays valid after the caller's JSON document is gone.
    /// </summary>
    private sealed class RecordTool : ITool
    {
        public JsonElement? Input { get; private set; }

        /// <summary>
        /// count is a required integer and names an array of strings, so XML text must be converted
        /// to both types.
        /// </summary>
        public ToolDescriptor Descriptor { get; } = new("Record", "Records its input.", JsonDocument.Parse("""
            {"type":"object","properties":{"count":{"type":"integer"},"names":{"type":"array","items":{"type":"string"}}},"required":["count"]}
            """).RootElement, IsMutating: false, RequiresPermission: false);

        public Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
        {
            Input = input.Clone();
            return Task.FromResult(new ToolResult("recorded"));
        }
    }

    [Theory]
    [InlineData(ToolInvocationMode.Xml)]
    [InlineData(ToolInvocationMode.FunctionCalling)]
    public async Task A_turn_reaches_the_tool_with_typed_arguments_and_returns_its_result(ToolInvocationMode mode)
    {
        var tool = new RecordTool();
        var registry = new ToolRegistry();
        registry.Register(tool);
        // The same call in both modes: XML text with the array written as JSON inside names, or a
        // FunctionCallContent whose arguments are already typed.
        AIContent call = mode == ToolInvocationMode.Xml
            ? new TextContent("Let me record.\n<tool_call>\n<tool>Record</tool> <count>3</count> <names>[\"a\",\"b\"]</names>\n</tool_call>")
            : new FunctionCallContent("c1", "Record", JsonSerializer.Deserialize<Dictionary<string, object?>>("""{"count":3,"names":["a","b"]}"""));
        // The first reply is the call, and the second is the final text that ends the run.
        var client = new ScriptedChatClient([call], [new TextContent("All done.")]);
        var options = new AgentOptions { WorkingDirectory = Path.GetTempPath(), Model = "local/m", ToolInvocationMode = mode };
        using var loop = new AgentLoop(client, registry, new ToolExecutor(registry, NullLogger<ToolExecutor>.Instance), options, NullLogger<AgentLoop>.Instance);

        var answer = await loop.RunToCompletionAsync("go", new TestToolContext(Path.GetTempPath()), CancellationToken.None);

        Assert.Equal("All done.", answer);
        // In XML mode the text "3" must have become a JSON number through the schema.
        Assert.Equal(JsonValueKind.Number, tool.Input!.Value.GetProperty("count").ValueKind);
        Assert.Equal(["a", "b"], tool.Input.Value.GetProperty("names").EnumerateArray().Select(e => e.GetString()));
        // Requests[1] is the follow-up request; its last message holds the result, as text in XML
        // mode or as FunctionResultContent in function-calling mode.
        var fed_back = client.Requests[1].Messages[^1];
        Assert.Contains("recorded", fed_back.Text + string.Concat(fed_back.Contents.OfType<FunctionResultContent>().Select(r => r.Result)));
        if (mode == ToolInvocationMode.FunctionCalling)
        {
            // In function-calling mode the first request declares exactly one tool, whose schema
            // is the descriptor's schema unchanged.
            var declared = Assert.IsAssignableFrom<AIFunctionDeclaration>(Assert.Single(client.Requests[0].Options!.Tools!));
            Assert.Equal("Record", declared.Name);
            Assert.Equal(tool.Descriptor.InputSchema.GetRawText(), declared.JsonSchema.GetRawText());
        }
    }

    [Fact]
    public async Task Parallel_calls_show_their_own_arguments_over_their_own_output_and_each_sub_agent_its_own_summary()
    {
        var dir = Directory.CreateTempSubdirectory("cyvaza-turn").FullName;
        File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha\n");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "bravo\n");
        string Call(string tool, string parameters) => $"<tool_call>\n<tool>{tool}</tool> {parameters}\n</tool_call>\n";
        // One reply with four calls, two Reads and two Agent calls, whose output must not get
        // mixed up.
        var client = new ScriptedChatClient(
            [new TextContent(Call("Read", "<file_path>a.txt</file_path>") + Call("Read", "<file_path>b.txt</file_path>")
                + Call("Agent", "<agent_type>Explore</agent_type> <prompt>look</prompt>") + Call("Agent", "<agent_type>Plan</agent_type> <prompt>plan</prompt>"))]);
        // Each sub-agent has a client of its own, so each reads once whatever order they run in.
        ScriptedChatClient SubAgentClient() => new([new TextContent(Call("Read", "<file_path>a.txt</file_path>"))]);
        var registry = new ToolRegistry();
        var runner = new SubAgentRunner(new FakeFactory(SubAgentClient(), SubAgentClient()), registry, NullLoggerFactory.Instance);
        registry.RegisterRange([new ReadTool(), new AgentTool(runner, "local/m")]);
        var options = new AgentOptions { WorkingDirectory = dir, Model = "local/m" };
        using var loop = new AgentLoop(client, registry, new ToolExecutor(registry, NullLogger<ToolExecutor>.Instance), options, NullLogger<AgentLoop>.Instance);
        var writer = new StringWriter();
        var terminal = AnsiConsole.Console;
        // Spectre's global console is replaced by one that writes plain text to the StringWriter,
        // and is put back in finally.
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings { Ansi = AnsiSupport.No, Out = new AnsiConsoleOutput(writer) });
        try
        {
            // The bridge connects renderer, loop and runner for this run only and is disposed
            // before the console is restored.
            using var bridge = new AgentEventBridge(new ChatRenderer(), loop, runner);
            await loop.RunToCompletionAsync("go", new TestToolContext(dir), CancellationToken.None);
        }
        finally { AnsiConsole.Console = terminal; }

        var lines = writer.ToString().Split('\n').Select(l => l.Trim()).ToList();
        // Returns the line after the first one starting with header; with no such line FindIndex
        // gives -1, and the lookup returns the first line.
        string Under(string header) => lines[lines.FindIndex(l => l.StartsWith(header)) + 1];
        Assert.Contains("alpha", Under("● Read(a.txt)"));
        Assert.Contains("bravo", Under("● Read(b.txt)"));
        Assert.Contains(lines, l => l.StartsWith("● Agent(Explore)"));
        Assert.Contains(lines, l => l.StartsWith("● Agent(Plan)"));
        // Each sub-agent's summary names its own agent type and the Read it made.
        Assert.Contains(lines, l => l.StartsWith("│ ── Explore complete · Read ("));
        Assert.Contains(lines, l => l.StartsWith("│ ── Plan complete · Read ("));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Xml_parameters_follow_the_schema_types_and_stay_text_otherwise()
    {
        var schema = JsonDocument.Parse("""
            {"properties":{"b":{"type":"boolean"},"i":{"type":"integer"},"n":{"type":"number"},"a":{"type":"array"},
             "o":{"type":"object"},"bad":{"type":"array"},"s":{"type":"string"}}}
            """).RootElement;
        // Values follow the declared type: the boolean, integer, number, array and object are
        // parsed, "not json" under an array type stays a string, "007" under string keeps its
        // zeros, and a key missing from the schema passes through as text.
        var args = AgentLoop.ConvertParameters(new()
        {
            ["b"] = "true", ["i"] = "42", ["n"] = "1.5", ["a"] = "[1,2]", ["o"] = """{"k":"v"}""",
            ["bad"] = "not json", ["s"] = "007", ["extra"] = "x",
        }, schema);
        // Keys keep the input's order in the resulting JSON.
        Assert.Equal("""{"b":true,"i":42,"n":1.5,"a":[1,2],"o":{"k":"v"},"bad":"not json","s":"007","extra":"x"}""", args.GetRawText());
    }
}
