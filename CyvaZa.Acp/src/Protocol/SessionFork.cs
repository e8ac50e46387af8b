/*
 * Shapes the request and reply for forking a session; the reply carries the resulting session's
 * id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Only SessionId is required; the other fields default to null.
/// </summary>
public sealed record SessionForkParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("messageId")] string? MessageId = null,
    [property: JsonPropertyName("cwd")] string? WorkingDirectory = null,
    [property: JsonPropertyName("_meta")] JsonElement? Meta = null);

public sealed record SessionForkResult(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("_meta")] JsonElement? Meta = null);
