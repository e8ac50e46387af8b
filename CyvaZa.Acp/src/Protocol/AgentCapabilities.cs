/*
 * Capabilities an agent reports, serialized by System.Text.Json under the JSON names in each
 * attribute.
 */
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Every parameter has a default, so new() reports no session loading and no nested capabilities.
/// </summary>
public sealed record AgentCapabilities(
    [property: JsonPropertyName("loadSession")]
    bool LoadSession = false,
    [property: JsonPropertyName("promptCapabilities")]
    PromptCapabilities? PromptCapabilities = null,
    [property: JsonPropertyName("mcpCapabilities")]
    McpCapabilities? McpCapabilities = null,
    [property: JsonPropertyName("sessionCapabilities")]
    SessionCapabilities? SessionCapabilities = null);
