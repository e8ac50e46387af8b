/*
 * Describes the MCP servers a client asks for as records, with the abstract base carrying the name
 * and a type tag that each sealed subtype fixes through its base constructor: "stdio" for a
 * command with optional args and env entries, "http" and "sse" for a URL with optional headers.
 * The converter attribute on the base routes its JSON reading and writing through
 * McpServerConfigJsonConverter.
 */
using System.Text.Json.Serialization;
using CyvaZa.Acp.Protocol.Json;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// MCP server configuration from client.
/// </summary>
[JsonConverter(typeof(McpServerConfigJsonConverter))]
public abstract record McpServerConfig(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// Stdio-based MCP server.
/// </summary>
public sealed record StdioMcpServerConfig(
    string Name,
    [property: JsonPropertyName("command")] string Command,
    [property: JsonPropertyName("args")] string[]? Args = null,
    [property: JsonPropertyName("env")] McpEnvVar[]? Env = null)
    : McpServerConfig("stdio", Name);

/// <summary>
/// HTTP-based MCP server.
/// </summary>
public sealed record HttpMcpServerConfig(
    string Name,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("headers")] McpHeader[]? Headers = null)
    : McpServerConfig("http", Name);

/// <summary>
/// SSE-based MCP server (deprecated but still supported).
/// </summary>
public sealed record SseMcpServerConfig(
    string Name,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("headers")] McpHeader[]? Headers = null)
    : McpServerConfig("sse", Name);

/// <summary>
/// A name and value pair, used as an entry of the stdio config's env array and written as "name"
/// and "value" JSON properties.
/// </summary>
public sealed record McpEnvVar(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("value")] string Value);
