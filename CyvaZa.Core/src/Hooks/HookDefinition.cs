namespace CyvaZa.Core.Hooks;

/// <summary>
/// A hook definition prescribed by the user.
/// </summary>
/// <param name="Type">When the hook runs (PreToolUse, PostToolUse, etc.).</param>
/// <param name="ToolNameFilter">Optional tool name pattern to filter which tools trigger this hook (e.g. "Bash", "*").</param>
/// <param name="Command">The shell command to execute.</param>
/// <param name="TimeoutMs">Execution timeout in milliseconds (default 30s).</param>
public sealed record HookDefinition(
    HookType Type,
    string? ToolNameFilter,
    string Command,
    int TimeoutMs = 30_000);
