using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Request for elicitation/create. Form mode uses Message and RequestedSchema; ElicitationId and Url
/// belong to url mode. Null fields are left out on the wire.
/// </summary>
public sealed record ElicitationCreateParams(
	[property: JsonPropertyName("mode")] string Mode,
	[property: JsonPropertyName("message")] string Message,
	[property: JsonPropertyName("sessionId")] string SessionId,
	[property: JsonPropertyName("toolCallId")] string? ToolCallId = null,
	[property: JsonPropertyName("elicitationId")] string? ElicitationId = null,
	[property: JsonPropertyName("requestedSchema")] JsonElement? RequestedSchema = null,
	[property: JsonPropertyName("url")] string? Url = null,
	[property: JsonPropertyName("title")] string? Title = null);
