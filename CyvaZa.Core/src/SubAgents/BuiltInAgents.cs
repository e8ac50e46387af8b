namespace CyvaZa.Core.SubAgents;

/// <summary>
/// The sub-agents every session has, keyed by the name the Agent tool's agent_type takes. The tool
/// filter in SubAgentRunner matches names exactly, so General lists every built-in tool by name
/// (Agent is always dropped there, so sub-agents never spawn sub-agents).
/// </summary>
public static class BuiltInAgents
{
    private static readonly string[] ReadOnlyTools = ["Read", "Glob", "Grep", "LS", "WebFetch", "WebSearch"];

    public static IReadOnlyDictionary<string, SubAgentDefinition> All { get; } =
        new Dictionary<string, SubAgentDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            ["Explore"] = new(
                "Explore",
                "Fast read-only exploration of the codebase: finds files, reads code and answers questions about it.",
                "You are a fast, read-only exploration agent. Search and read the code to answer the task, then reply with a concise report of what you found, citing file paths and line numbers. Never modify files.",
                ReadOnlyTools),
            ["Plan"] = new(
                "Plan",
                "Read-only planning: studies the code and designs a step-by-step implementation plan.",
                "You are a planning agent. Study the relevant code without modifying anything, then reply with a concrete step-by-step implementation plan: files to change, what to change in each, and risks.",
                [.. ReadOnlyTools, "TaskCreate", "TaskUpdate", "TaskList"]),
            ["General"] = new(
                "General",
                "General-purpose agent with full tool access for multi-step tasks.",
                "You are a general-purpose sub-agent. Complete the task end to end with the tools you have, then reply with a concise summary of what you did and the result.",
                ["Read", "Write", "Edit", "Bash", "Glob", "Grep", "LS", "WebFetch", "WebSearch", "ApplyPatch", "NotebookEdit",
                 "RenameReplace", "GitCommitMessage", "TaskCreate", "TaskUpdate", "TaskList"]),
        };
}
