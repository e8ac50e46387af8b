using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Updates with the status or results from the tool call execution.
/// </summary>
public sealed record ToolCallProgressUpdate(
    [property: JsonPropertyName("toolCallId")] string ToolCallId,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("title")] string? Title = null,
    [property: JsonPropertyName("kind")] string? Kind = null,
    [property: JsonPropertyName("content")] ToolCallContent[]? Content = null,
    [property: JsonPropertyName("locations")] ToolCallLocation[]? Locations = null,
    [property: JsonPropertyName("rawInput")] JsonElement? RawInput = null,
    [property: JsonPropertyName("rawOutput")] JsonElement? RawOutput = null
) : SessionUpdate("tool_call_update");
