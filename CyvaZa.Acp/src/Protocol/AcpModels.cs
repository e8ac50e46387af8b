/*
 * Immutable records that System.Text.Json maps to camelCase JSON members for headers, token usage
 * and session listing.
 */
namespace CyvaZa.Acp.Protocol;

using System.Text.Json.Serialization;

public sealed record McpHeader(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("value")] string Value);

/// <summary>
/// The three core token counts are required; the others are nullable, default to null, and so can
/// be told apart from a reported zero.
/// </summary>
public sealed record SessionUsage(
    [property: JsonPropertyName("totalTokens")] long TotalTokens,
    [property: JsonPropertyName("inputTokens")] long InputTokens,
    [property: JsonPropertyName("outputTokens")] long OutputTokens,
    [property: JsonPropertyName("thoughtTokens")] long? ThoughtTokens = null,
    [property: JsonPropertyName("cachedReadTokens")] long? CachedReadTokens = null,
    [property: JsonPropertyName("cachedWriteTokens")] long? CachedWriteTokens = null);

/// <summary>
/// Both members are optional, so new SessionListParams() leaves the directory and cursor null.
/// </summary>
public sealed record SessionListParams(
    [property: JsonPropertyName("cwd")] string? WorkingDirectory = null,
    [property: JsonPropertyName("cursor")] string? Cursor = null);

public sealed record SessionListResult(
    [property: JsonPropertyName("sessions")] SessionInfo[] Sessions,
    [property: JsonPropertyName("nextCursor")] string? NextCursor = null);

/// <summary>
/// UpdatedAt is kept as a raw string and is not parsed.
/// </summary>
public sealed record SessionInfo(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("cwd")] string WorkingDirectory,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("updatedAt")] string? UpdatedAt = null);
