/*
 * Shapes the request and reply for resuming a session by id in a given working directory.
 */
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Unlike forking, cwd is required here; the server and directory lists default to null.
/// </summary>
public sealed record SessionResumeParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("cwd")] string WorkingDirectory,
    [property: JsonPropertyName("mcpServers")] McpServerConfig[]? McpServers = null,
    [property: JsonPropertyName("additionalDirectories")] string[]? AdditionalDirectories = null);

public sealed record SessionResumeResult(
    [property: JsonPropertyName("modes")] SessionModeState? Modes = null,
    [property: JsonPropertyName("configOptions")] SessionConfigOption[]? ConfigOptions = null);
