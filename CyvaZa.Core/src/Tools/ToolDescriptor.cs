namespace CyvaZa.Core.Tools;

using System.Text.Json;

/// <summary>
/// JSON Schema-based tool descriptor for LLM function calling.
/// </summary>
public sealed record ToolDescriptor(
    string Name,
    string Description,
    JsonElement InputSchema,
    bool IsMutating,
    bool RequiresPermission = true,
    ToolCategory Category = ToolCategory.BuiltIn
);
