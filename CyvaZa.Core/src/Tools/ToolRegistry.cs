/*
 * Holds the agent's tools keyed by name, ignoring case. CreateBuiltInTools builds the default tool
 * list, which callers add through Register or RegisterRange. GetTool then resolves a tool by name
 * when a call is executed, and GetToolDefinitions produces the declarations handed to the chat
 * provider. Its allow-list and plan-mode filtering matches ToolPromptGenerator.Generate, so the
 * prompt text and the declarations list the same tools.
 */
using Microsoft.Extensions.AI;
using System.Text.Json;
using CyvaZa.Core.Tools.BuiltIn;
using CyvaZa.Core.SubAgents;
using CyvaZa.Core.Providers;

namespace CyvaZa.Core.Tools;

/// <summary>
/// Central registry for tools the agent can invoke.
/// Provides AITool definitions for the provider and a lookup for execution by name.
/// </summary>
public sealed class ToolRegistry
{
    /// <summary>
    /// GitCommitMessageTool is added only when a chat client holder is supplied; AgentTool receives
    /// the holder even when it is null.
    /// </summary>
    public static IReadOnlyList<ITool> CreateBuiltInTools(SubAgentRunner sub_agent_runner, string model, IReadOnlyDictionary<string, SubAgentDefinition> custom_agents, IChatClientHolder? chat_client_holder = null)
    {
        var tools = new List<ITool>
        {
            new ReadTool(),
            new WriteTool(),
            new EditTool(),
            new BashTool(),
            new GlobTool(),
            new GrepTool(),
            new LsTool(),
            new WebFetchTool(),
            new WebSearchTool(),
            new ApplyPatchTool(),
            new NotebookEditTool(),
            new AgentTool(sub_agent_runner, model, custom_agents, chat_client_holder),
            new AskUserQuestionTool(),
            new EnterPlanModeTool(),
            new ExitPlanModeTool(),
            new TaskCreateTool(),
            new TaskUpdateTool(),
            new TaskListTool(),
            new RenameReplaceTool()
        };
        if (chat_client_holder != null)
            tools.Add(new GitCommitMessageTool(chat_client_holder));
        return tools;
    }

    /// <summary>
    /// Because keys ignore case, "Read" and "read" count as the same tool for both registration and
    /// lookup.
    /// </summary>
    private readonly Dictionary<string, ITool> _tools = new(StringComparer.OrdinalIgnoreCase);

    public void Register(ITool tool)
    {
        if (string.IsNullOrWhiteSpace(tool.Descriptor.Name))
            throw new ArgumentException("Tool name must not be empty.");
        // A duplicate throws; through RegisterRange, the tools registered before the duplicate
        // stay registered.
        if (_tools.ContainsKey(tool.Descriptor.Name))
            throw new InvalidOperationException($"Tool '{tool.Descriptor.Name}' is already registered.");

        _tools[tool.Descriptor.Name] = tool;
    }

    public void RegisterRange(IEnumerable<ITool> tools)
    {
        foreach (var tool in tools)
            Register(tool);
    }

    /// <summary>
    /// Returns null for an unknown name rather than throwing.
    /// </summary>
    public ITool? GetTool(string name)
    {
        _tools.TryGetValue(name, out var tool);
        return tool;
    }

    public IReadOnlyList<ITool> GetAllTools()
    {
        // Returns a copied list, so later registrations do not change it.
        return _tools.Values.ToList();
    }

    /// <summary>
    /// Filters exactly as ToolPromptGenerator.Generate does: a null allow-list admits all tools,
    /// and plan mode drops mutating ones.
    /// </summary>
    public IReadOnlyList<AITool> GetToolDefinitions(bool is_plan_mode, IReadOnlyList<string>? allowed_tool_names = null)
    {
        var ai_tools = new List<AITool>();
        foreach (var tool in _tools.Values)
        {
            if (allowed_tool_names != null && !allowed_tool_names.Contains(tool.Descriptor.Name, StringComparer.OrdinalIgnoreCase)) continue;
            if (is_plan_mode && tool.Descriptor.IsMutating) continue;
            // The model sees the descriptor's name, description and input schema. Only a
            // declaration is needed: AgentLoop executes the calls itself through ToolExecutor.
            var ai_function = AIFunctionFactory.CreateDeclaration(
                tool.Descriptor.Name,
                tool.Descriptor.Description,
                tool.Descriptor.InputSchema);
            ai_tools.Add(ai_function);
        }
        return ai_tools;
    }
}
