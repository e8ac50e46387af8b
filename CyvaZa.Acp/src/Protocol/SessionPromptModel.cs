/*
 * Declares the JSON shapes of a session prompt request and its result, with attributes mapping
 * each property to its wire name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Session id and prompt blocks are required; message id and metadata default to null.
/// </summary>
public sealed record SessionPromptParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("prompt")] ContentBlock[] Prompt,
    [property: JsonPropertyName("messageId")] string? MessageId = null,
    [property: JsonPropertyName("_meta")] JsonElement? Meta = null);

/// <summary>
/// Only the stop reason is required when constructing a result.
/// </summary>
public sealed record SessionPromptResult(
    [property: JsonPropertyName("stopReason")] string StopReason,
    [property: JsonPropertyName("usage")] SessionUsage? Usage = null,
    [property: JsonPropertyName("userMessageId")] string? UserMessageId = null,
    [property: JsonPropertyName("_meta")]
    JsonElement? Meta = null);
