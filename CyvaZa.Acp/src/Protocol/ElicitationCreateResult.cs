/*
 * Holds an elicitation reply: an action string plus optional raw JSON content.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Content stays null when the reply omits it.
/// </summary>
public sealed record ElicitationCreateResult(
	[property: JsonPropertyName("action")] string Action,
	[property: JsonPropertyName("content")] JsonElement? Content = null);
