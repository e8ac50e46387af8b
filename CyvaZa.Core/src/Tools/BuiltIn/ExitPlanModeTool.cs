using System.Text.Json;

namespace CyvaZa.Core.Tools.BuiltIn;

/// <summary>
/// Needs non-empty plan text and echoes it back to the model. It is not mutating, so plan mode
/// does not deny it, and like EnterPlanMode it does not switch the mode itself: the surface does
/// when the call completes (AcpSession does).
/// </summary>
public sealed class ExitPlanModeTool : ITool
{
    public Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        // A non-string "plan" throws from GetString instead of returning the validation error.
        var plan = input.TryGetProperty("plan", out var plan_element)
            ? plan_element.GetString() : null;

        if (string.IsNullOrWhiteSpace(plan))
        {
            return Task.FromResult(new ToolResult("plan content is required", IsError: true, IsRecoverable: true));
        }

        context.ReportProgress("Plan mode deactivated. Returning to normal mode.");
        return Task.FromResult(new ToolResult($"Plan submitted for approval:\n\n{plan}\n\nPlan mode deactivated. Proceeding with implementation."));
    }

    private static readonly JsonElement Schema = JsonDocument.Parse("""
        {
            "type": "object",
            "properties": {
                "plan": { "type": "string", "description": "The plan content in markdown format" }
            },
            "required": ["plan"]
        }
        """).RootElement.Clone();

    public ToolDescriptor Descriptor { get; } = new(
        Name: "ExitPlanMode",
        Description: "Presents a plan for user approval and exits plan mode. Only use this after creating a thorough plan.",
        InputSchema: Schema,
        IsMutating: false,
        RequiresPermission: true,
        ToolCategory.BuiltIn);
}
