/*
 * Exposes a tool that runs a sub-agent on a prompt. ExecuteAsync reads prompt and agent_type from
 * the JSON input and resolves the type against built-in agents, then custom ones. It passes the
 * definition, prompt and chosen model to SubAgentRunner and turns the returned text or exception
 * into a ToolResult. The input schema is parsed once in the static constructor, and custom agent
 * names are added to the description at construction.
 */
using System.Text.Json;
using CyvaZa.Core.Providers;
using CyvaZa.Core.SubAgents;

namespace CyvaZa.Core.Tools.BuiltIn;

public sealed class AgentTool : ITool
{
    private SubAgentRunner _runner;
    private string _parent_model;
    private IReadOnlyDictionary<string, SubAgentDefinition>? _custom_agents;
    /// <summary>
    /// When given, its current model is used, so sub-agents follow a model chosen after start-up
    /// (/model, session/set_model); _parent_model is the fallback.
    /// </summary>
    private IChatClientHolder? _holder;

    public AgentTool(SubAgentRunner runner, string parent_model, IReadOnlyDictionary<string, SubAgentDefinition>? custom_agents = null, IChatClientHolder? holder = null)
    {
        _runner = runner;
        _parent_model = parent_model;
        _custom_agents = custom_agents;
        _holder = holder;
        // The model can only pick a custom agent it has been told about.
        if (_custom_agents is { Count: > 0 })
            Descriptor = Descriptor with { Description = Descriptor.Description + " Custom types: " + string.Join("; ", _custom_agents.Values.Select(a => $"{a.Name} ({a.Description})")) + "." };
    }

    /// <summary>
    /// This initializer runs before the constructor body, so the constructor can read Descriptor
    /// and replace it with an extended copy. Schema is already set because the static constructor
    /// runs first.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new(
        Name: "Agent",
        Description: "Spawns a sub-agent with its own context window for complex research or multi-step tasks. " +
                     "Sub-agents cannot spawn further sub-agents. Types: Explore (fast read-only), Plan (read-only planning), General (full tool access).",
        InputSchema: Schema,
        IsMutating: false,
        RequiresPermission: false,
        Category: ToolCategory.BuiltIn
    );

    private static readonly JsonElement Schema;

    static AgentTool()
    {
        using var doc = JsonDocument.Parse("""
            {
                "type": "object",
                "properties": {
                    "agent_type": { "type": "string", "description": "Sub-agent type: 'Explore' (read-only, fast), 'Plan' (read-only), 'General' (full access). Default: General." },
                    "prompt": { "type": "string", "description": "The task/prompt for the sub-agent" }
                },
                "required": ["prompt"]
            }
            """);
        // Clone detaches the element from doc, which the using declaration disposes when the
        // static constructor ends; without it Schema would refer to freed memory.
        Schema = doc.RootElement.Clone();
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        var prompt = input.TryGetProperty("prompt", out var pEl) ? pEl.GetString() : null;
        // A missing or JSON-null agent_type falls back to General, the default the schema
        // advertises.
        var agent_type = input.TryGetProperty("agent_type", out var atEl) ? (atEl.GetString() ?? "General") : "General";

        if (string.IsNullOrWhiteSpace(prompt))
            return new ToolResult("prompt is required", IsError: true, IsRecoverable: true);

        SubAgentDefinition? definition = null;
        // Built-in names are tried first, so a custom agent that shares a built-in name is never
        // reached.
        if (!BuiltInAgents.All.TryGetValue(agent_type, out definition))
            _custom_agents?.TryGetValue(agent_type, out definition);
        if (definition == null)
            return new ToolResult($"Unknown agent type: {agent_type}. Available: {string.Join(", ", BuiltInAgents.All.Keys.Concat(_custom_agents?.Keys ?? []))}",
                IsError: true, IsRecoverable: true);

        try
        {
            context.ReportProgress($"Spawning {definition.Name} sub-agent...");
            // The holder's current model is used when a holder exists and reports one; otherwise
            // the model given at construction is used.
            var result = await _runner.RunAsync(definition, prompt, context, _holder?.CurrentModel ?? _parent_model, cancellation_token);
            if (string.IsNullOrWhiteSpace(result))
                return new ToolResult($"[{definition.Name} agent completed with no text output]");
            return new ToolResult(result);
        }
        catch (Exception ex)
        {
            // Unlike missing input, runner failures are returned without IsRecoverable.
            return new ToolResult($"Sub-agent error: {ex.Message}", IsError: true);
        }
    }
}
