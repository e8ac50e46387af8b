using System.Text.Json;
using CyvaZa.Core.Agent;
using CyvaZa.Core.Config;
using CyvaZa.Core.Tools;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyvaZa.Tests.Tools;

/// <summary>How a model's tool call reaches a tool in either invocation mode.</summary>
public sealed class ToolTurnTests
{
    private sealed class RecordTool : ITool
    {
        public JsonElement? Input { get; private set; }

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
        AIContent call = mode == ToolInvocationMode.Xml
            ? new TextContent("Let me record.\n<tool_call>\n<tool>Record</tool> <count>3</count> <names>[\"a\",\"b\"]</names>\n</tool_call>")
            : new FunctionCallContent("c1", "Record", JsonSerializer.Deserialize<Dictionary<string, object?>>("""{"count":3,"names":["a","b"]}"""));
        var client = new ScriptedChatClient([call], [new TextContent("All done.")]);
        var options = new AgentOptions { WorkingDirectory = Path.GetTempPath(), Model = "local/m", ToolInvocationMode = mode };
        using var loop = new AgentLoop(client, registry, new ToolExecutor(registry, NullLogger<ToolExecutor>.Instance), options, NullLogger<AgentLoop>.Instance);

        var answer = await loop.RunToCompletionAsync("go", new TestToolContext(Path.GetTempPath()), CancellationToken.None);

        Assert.Equal("All done.", answer);
        Assert.Equal(JsonValueKind.Number, tool.Input!.Value.GetProperty("count").ValueKind);
        Assert.Equal(["a", "b"], tool.Input.Value.GetProperty("names").EnumerateArray().Select(e => e.GetString()));
        var fed_back = client.Requests[1].Messages[^1];
        Assert.Contains("recorded", fed_back.Text + string.Concat(fed_back.Contents.OfType<FunctionResultContent>().Select(r => r.Result)));
        if (mode == ToolInvocationMode.FunctionCalling)
        {
            var declared = Assert.IsAssignableFrom<AIFunctionDeclaration>(Assert.Single(client.Requests[0].Options!.Tools!));
            Assert.Equal("Record", declared.Name);
            Assert.Equal(tool.Descriptor.InputSchema.GetRawText(), declared.JsonSchema.GetRawText());
        }
    }

    [Fact]
    public void Xml_parameters_follow_the_schema_types_and_stay_text_otherwise()
    {
        var schema = JsonDocument.Parse("""
            {"properties":{"b":{"type":"boolean"},"i":{"type":"integer"},"n":{"type":"number"},"a":{"type":"array"},
             "o":{"type":"object"},"bad":{"type":"array"},"s":{"type":"string"}}}
            """).RootElement;
        var args = AgentLoop.ConvertParameters(new()
        {
            ["b"] = "true", ["i"] = "42", ["n"] = "1.5", ["a"] = "[1,2]", ["o"] = """{"k":"v"}""",
            ["bad"] = "not json", ["s"] = "007", ["extra"] = "x",
        }, schema);
        Assert.Equal("""{"b":true,"i":42,"n":1.5,"a":[1,2],"o":{"k":"v"},"bad":"not json","s":"007","extra":"x"}""", args.GetRawText());
    }
}
