using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using CyvaZa.Core.Agent;
using CyvaZa.Core.Config;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;
using CyvaZa.Core.Tools;

namespace CyvaZa.Core.SubAgents;

/// <summary>
/// Spawns a child <see cref="AgentLoop"/> for a sub-agent task, with its own
/// filtered tool registry and optional model override. Returns only the final
/// text response — the parent sees a single tool result, not the full history.
/// </summary>
public sealed class SubAgentRunner
{
    private readonly IChatClientFactory _client_factory;
    private readonly ToolRegistry _parent_registry;
    private readonly ILoggerFactory _logger_factory;

    /// <summary>
    /// Create a new sub-agent runner.
    /// </summary>
    public SubAgentRunner(
        IChatClientFactory client_factory,
        ToolRegistry parent_registry,
        ILoggerFactory logger_factory)
    {
        _client_factory = client_factory;
        _parent_registry = parent_registry;
        _logger_factory = logger_factory;
    }

    /// <summary>Fires when a sub-agent starts.</summary>
    public event Action<string>? OnSubAgentStart;
    /// <summary>Fires when a sub-agent completes.</summary>
    public event Action<string, TimeSpan>? OnSubAgentComplete;
    /// <summary>Fires when a tool call starts inside the sub-agent.</summary>
    public event Action<string, string, string, string>? OnToolCallStart; // agent_name, call_id, tool_name, input
    /// <summary>Fires when a tool call completes inside the sub-agent.</summary>
    public event Action<string, string, string, ToolResult>? OnToolCallComplete; // agent_name, call_id, tool_name, result
    /// <summary>Fires with streaming text from the sub-agent's LLM.</summary>
    public event Action<string, string>? OnStreamingText; // agent_name, text delta
    /// <summary>Fires when the sub-agent reports progress via ReportProgress.</summary>
    public event Action<string, string>? OnProgress; // agent_name, message

    /// <summary>
    /// Run a sub-agent with the given definition and prompt.
    /// </summary>
    public async Task<string> RunAsync(
        SubAgentDefinition definition,
        string prompt,
        IToolContext parent_context,
        string? parent_model,
        CancellationToken cancellation_token)
    {
        // Filter tool registry
        var filtered_registry = CreateFilteredRegistry(definition.AllowedTools);

        // Determine model
        var model_id = definition.Model ?? parent_model;
        // Returned as text rather than thrown so the parent model sees it as an ordinary tool
        // result and can react.
        if (string.IsNullOrEmpty(model_id))
            return "Error: No model configured. Run /model to choose one before spawning sub-agents.";

        // The client is created before the try block, so the finally below disposes it on every
        // path once it exists, including cancellation.
        var chat_client = _client_factory.Create(model_id);

        try
        {
            // Build system prompt, injecting agent-type context when appropriate
            var allowed_tools_list = definition.AllowedTools.ToList();
            // The prompt is built from the filtered registry so the sub-agent is only told about
            // tools it can actually call.
            var base_prompt = SystemPromptBuilder.Build(
                parent_context.WorkingDirectory,
                filtered_registry,
                instructions: definition.SystemPrompt,
                is_plan_mode: parent_context.IsPlanMode,
                allowed_tool_names: allowed_tools_list);

            // Sub-agent options
            var options = new AgentOptions
            {
                WorkingDirectory = parent_context.WorkingDirectory,
                Model = model_id,
                SystemPrompt = base_prompt,
                IsSubAgent = true,
                AllowedToolNames = definition.AllowedTools.ToList(),
                MaxTurns = 50,
                InitialPermissionMode = parent_context.CurrentPermissionMode
            };

            var executor = new ToolExecutor(filtered_registry,
                _logger_factory.CreateLogger<ToolExecutor>());

            var loop = new AgentLoop(chat_client, filtered_registry, executor, options,
                _logger_factory.CreateLogger<AgentLoop>());

            // Forward streaming and tool events from the sub-agent's loop
            var agent_name = definition.Name;
            // Loop events are re-raised tagged with the agent name so listeners can tell nested
            // output apart from the parent's.
            loop.OnStreamingText += text => OnStreamingText?.Invoke(agent_name, text);
            loop.OnToolCallStart += (call_id, tool_name, input) => OnToolCallStart?.Invoke(agent_name, call_id, tool_name, input);
            loop.OnToolCallComplete += (call_id, tool_name, result) => OnToolCallComplete?.Invoke(agent_name, call_id, tool_name, result);

            OnSubAgentStart?.Invoke(agent_name);
            var start_time = DateTime.UtcNow;

            // The wrapped context routes permission, question and progress calls through the
            // sub-agent rules rather than straight to the parent.
            var sub_context = new SubAgentToolContext(parent_context, agent_name, this);
            var result = await loop.RunToCompletionAsync(prompt, sub_context, cancellation_token);

            // Elapsed time is only reported on normal completion; an exception or cancellation
            // skips OnSubAgentComplete.
            var elapsed = DateTime.UtcNow - start_time;
            OnSubAgentComplete?.Invoke(agent_name, elapsed);

            return result;
        }
        finally
        {
            _client_factory.DisposeClient(chat_client);
        }
    }

    /// <summary>
    /// Forward a progress event from an inner agent loop's sub-agents.
    /// </summary>
    internal void RaiseProgress(string agent_name, string message)
        => OnProgress?.Invoke(agent_name, message);

    private ToolRegistry CreateFilteredRegistry(IReadOnlyList<string> allowed_tools)
    {
        var registry = new ToolRegistry();

        foreach (var tool in _parent_registry.GetAllTools())
        {
            // Never allow recursive Agent spawning
            if (string.Equals(tool.Descriptor.Name, "Agent", StringComparison.OrdinalIgnoreCase))
                continue;

            // Allowed names match case-insensitively; names with no tool in the parent registry
            // are ignored.
            if (allowed_tools.Contains(tool.Descriptor.Name, StringComparer.OrdinalIgnoreCase))
                registry.Register(tool);
        }

        return registry;
    }
}

/// <summary>
/// IToolContext wrapper for sub-agents. Intercepts AskUserAsync so sub-agents
/// don't trigger recursive user prompts. Forwards ReportProgress calls together
/// with the agent name so nested sub-agent progress is displayed correctly.
/// </summary>
internal sealed class SubAgentToolContext : IToolContext
{
    private readonly IToolContext _parent;
    private readonly string _agent_name;
    private readonly SubAgentRunner _runner;

    public SubAgentToolContext(IToolContext parent, string agent_name, SubAgentRunner runner)
    {
        _parent = parent;
        _agent_name = agent_name;
        _runner = runner;
    }

    public string WorkingDirectory => _parent.WorkingDirectory;
    public PermissionMode CurrentPermissionMode => _parent.CurrentPermissionMode;
    public bool IsPlanMode => _parent.IsPlanMode;

    public Task<PermissionDecision> RequestPermissionAsync(
        ToolDescriptor tool, System.Text.Json.JsonElement input,
        CancellationToken cancellation_token, string? tool_call_id = null)
    {
        // Every tool defers to the parent's decision flow, so its deny and ask rules hold here too.
        return _parent.RequestPermissionAsync(tool, input, cancellation_token, tool_call_id);
    }

    /// <summary>
    /// The fixed reply is returned as an answer, not null, so the tool call completes at once and
    /// the model gets text to act on.
    /// </summary>
    public Task<string?> AskUserAsync(string question, CancellationToken cancellation_token)
    {
        // Sub-agents cannot ask the user questions — return an error so the
        // model reformulates rather than blocking indefinitely.
        return Task.FromResult<string?>("(sub-agent cannot ask user questions)");
    }

    public void ReportProgress(string message)
    {
        // Forward with the agent name so the runner can attribute the progress
        _runner.RaiseProgress(_agent_name, message);
    }
}
