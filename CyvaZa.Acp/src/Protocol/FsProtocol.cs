using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Line and Limit are 1-based and left out when null, because clients reject 0.
/// </summary>
public sealed record FsReadTextFileParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("line")] int? Line = null,
    [property: JsonPropertyName("limit")] int? Limit = null);

/// <summary>
/// Holds the text as the client's buffer has it, which may differ from the file on disk.
/// </summary>
public sealed record FsReadTextFileResult(
    [property: JsonPropertyName("content")] string Content);

public sealed record FsWriteTextFileParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("content")] string Content);
