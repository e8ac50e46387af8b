namespace CyvaZa.Core.Tools;

using System.Text.Json;
using CyvaZa.Core.Permissions;

/// <summary>
/// BuiltIn is the zero value, so an unset category reads as BuiltIn.
/// </summary>
public enum ToolCategory
{
    BuiltIn,
    Mcp,
    Custom,
}

// Exposes the id of the assistant tool call currently being executed so tools
// can include it in outbound protocol updates. Kept separate from IToolContext
// because the id is only populated by ToolExecutor after parsing and
// is not available via the narrow permission/ask/progress interface.
public interface ITrackingToolContext
{
    string? CurrentToolCallId { get; }

    // Called by the orchestration before executing a tool so the id is
    // available to the tool's own code.
    void SetCurrentToolCallId(string tool_call_id);
}

public static class ToolConstants
{
    public const int MaxOutputBytes = 50_000;
    public const int DefaultLineLimit = 2_000;
    public const int MaxGrepMatches = 100;
    /// <summary>
    /// 120_000 ms is two minutes.
    /// </summary>
    public const int DefaultTimeoutMs = 120_000;
}

// A tool that can be executed by the agent runtime.
public interface ITool
{
    ToolDescriptor Descriptor { get; }

    // Execute the tool with the given JSON input.
    // The cancellationToken should be honored so the tool can be aborted mid-execution.
    Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token = default);
}

// Context passed to tools during execution, providing access to environment services.
public interface IToolContext
{
    string WorkingDirectory { get; }
    PermissionMode CurrentPermissionMode { get; }
    bool IsPlanMode { get; }
    /// <summary>
    /// tool_call_id is optional and defaults to null when the caller passes none.
    /// </summary>
    Task<PermissionDecision> RequestPermissionAsync(
        ToolDescriptor tool,
        JsonElement input,
        CancellationToken cancellation_token,
        string? tool_call_id = null);
    Task<string> AskUserAsync(string question, CancellationToken cancellation_token);
    void ReportProgress(string message);
}
