using System.Text.Json;
using System.Text.Json.Serialization;
using CyvaZa.Acp.Protocol.Json;

namespace CyvaZa.Acp.Protocol;

// Discriminated union for session/update notification payloads. The JSON shape is pinned
// via a custom converter.
// The kind is ignored by the serializer because the converter writes it as "sessionUpdate"; a
// concrete update serialized without the converter (the toolCall of session/request_permission)
// must not carry it under its C# name.
[JsonConverter(typeof(SessionUpdateJsonConverter))]
public abstract record SessionUpdate([property: JsonIgnore] string SessionUpdateKind);

// agent_message_chunk: a streamed chunk of assistant text/content.
public sealed record AgentMessageChunkUpdate(
    [property: JsonPropertyName("content")] ContentBlock Content,
    [property: JsonPropertyName("messageId")] string? MessageId = null) : SessionUpdate("agent_message_chunk");

/// <summary>
/// agent_thought_chunk: a streamed chunk of the assistant's reasoning. It has the same content and
/// messageId fields as agent_message_chunk, so only the kind string passed to the base record tells
/// them apart.
/// </summary>
public sealed record AgentThoughtChunkUpdate(
    [property: JsonPropertyName("content")] ContentBlock Content,
    [property: JsonPropertyName("messageId")] string? MessageId = null) : SessionUpdate("agent_thought_chunk");

/// <summary>
/// user_message_chunk: echoed user text, shaped like the other chunk records. MessageId defaults to
/// null when the sender gives none.
/// </summary>
public sealed record UserMessageChunkUpdate(
    [property: JsonPropertyName("content")] ContentBlock Content,
    [property: JsonPropertyName("messageId")] string? MessageId = null) : SessionUpdate("user_message_chunk");

// tool_call: announces a new tool invocation.
public sealed record ToolCallStartUpdate(
    [property: JsonPropertyName("toolCallId")] string ToolCallId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("content")] ToolCallContent[]? Content = null,
    [property: JsonPropertyName("locations")] ToolCallLocation[]? Locations = null,
    [property: JsonPropertyName("rawInput")] JsonElement? RawInput = null) : SessionUpdate("tool_call");
