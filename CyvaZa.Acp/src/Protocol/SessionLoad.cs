using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Same fields as SessionResumeParams, plus "_meta", which session/load echoes back in its result.
/// </summary>
public sealed record SessionLoadParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("cwd")] string WorkingDirectory,
    [property: JsonPropertyName("mcpServers")] McpServerConfig[]? McpServers = null,
    [property: JsonPropertyName("additionalDirectories")] string[]? AdditionalDirectories = null,
    [property: JsonPropertyName("_meta")] JsonElement? Meta = null);

/// <summary>
/// The session id is not repeated: the client already named it in the request.
/// </summary>
public sealed record SessionLoadResult(
    [property: JsonPropertyName("modes")] SessionModeState? Modes = null,
    [property: JsonPropertyName("configOptions")] SessionConfigOption[]? ConfigOptions = null,
    [property: JsonPropertyName("_meta")] JsonElement? Meta = null);
