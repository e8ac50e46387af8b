using System.Text.Json.Serialization;
using CyvaZa.Acp.Protocol.Json;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Represents a file system location with optional line numbers.
/// </summary>
/// <param name="Path">File system path</param>
/// <param name="Line">Optional line number</param>
public sealed record ToolCallLocation(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("line")] int? Line = null
);

/// <summary>
/// Base class for tool call content.
/// </summary>
/// <param name="Type">Content type discriminator</param>
[JsonConverter(typeof(ToolCallContentJsonConverter))]
public abstract record ToolCallContent(
    string Type
);

/// <summary>
/// Tool call content containing a content block.
/// </summary>
/// <param name="Content">The content block</param>
public sealed record ContentToolCallContent(
    [property: JsonPropertyName("content")] ContentBlock Content
) : ToolCallContent("content");

/// <summary>
/// Tool call content containing file diff information.
/// </summary>
/// <param name="Path">File path</param>
/// <param name="OldText">Original text (null for new files)</param>
/// <param name="NewText">New text content</param>
/// <param name="Deleted">Whether file was deleted</param>
public sealed record DiffToolCallContent(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("oldText")] string? OldText,
    [property: JsonPropertyName("newText")] string NewText,
    [property: JsonPropertyName("deleted")] bool? Deleted = null
) : ToolCallContent("diff");
