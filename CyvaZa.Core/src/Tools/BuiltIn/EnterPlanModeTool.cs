/*
 * Reports the switch to plan mode through the context's progress channel and returns a fixed
 * message telling the model that only read-only tools remain. The input is never read, so any
 * arguments are accepted.
 */
using System.Text.Json;

namespace CyvaZa.Core.Tools.BuiltIn;

/// <summary>
/// Only reports the switch through progress; this tool does not itself disable the mutating tools.
/// </summary>
public sealed class EnterPlanModeTool : ITool
{
    /// <summary>
    /// Nothing is awaited, so the result is wrapped with Task.FromResult and the call completes
    /// synchronously.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        context.ReportProgress("Entering plan mode — mutating tools disabled.");
        return Task.FromResult(new ToolResult("Plan mode activated. Only read-only tools are available. Call ExitPlanMode when your plan is ready."));
    }

    private static readonly JsonElement Schema = JsonDocument.Parse("""
        {
            "type": "object",
            "properties": {},
            "required": []
        }
        """).RootElement.Clone();

    /// <summary>
    /// Not mutating and needs no permission.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new(
        Name: "EnterPlanMode",
        Description: "Switches to plan mode for read-only exploration and design. In plan mode, mutating tools are disabled. Use this when you want to research and plan before making changes.",
        InputSchema: Schema,
        IsMutating: false,
        RequiresPermission: false,
        ToolCategory.BuiltIn);
}
