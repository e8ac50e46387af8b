namespace CyvaZa.Acp.Protocol;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record PromptCapabilities(bool Image = false, bool Audio = false, bool EmbeddedContext = false)
{
    /// <summary>
    /// Each positional parameter is redeclared as a property so the JSON name attribute sits on the
    /// property itself. The initializer copies the constructor value, so both construction and
    /// deserialization fill it.
    /// </summary>
    [JsonPropertyName("image")] public bool Image { get; init; } = Image;
    [JsonPropertyName("audio")] public bool Audio { get; init; } = Audio;
    [JsonPropertyName("embeddedContext")] public bool EmbeddedContext { get; init; } = EmbeddedContext;
}

/// <summary>
/// MCP transport capabilities.
/// http/sse are absent when not supported (not false). We use default values of false.
/// </summary>
public sealed record McpCapabilities(bool Http = false, bool Sse = false)
{
    /// <summary>
    /// When this field is missing from the JSON, the constructor default of false applies. That
    /// keeps "absent" and "false" reading the same.
    /// </summary>
    [JsonPropertyName("http")] public bool Http { get; init; } = Http;
    [JsonPropertyName("sse")] public bool Sse { get; init; } = Sse;
}

/// <summary>Describes an available authentication method.</summary>
public sealed record AuthMethod(
    string Id,
    string Type,
    string Name,
    string? Description = null,
    AuthEnvVarEntry[]? Vars = null,
    string? Link = null)
{
    [JsonPropertyName("id")] public string Id { get; init; } = Id;
    [JsonPropertyName("type")] public string Type { get; init; } = Type;
    [JsonPropertyName("name")] public string Name { get; init; } = Name;
    [JsonPropertyName("description")] public string? Description { get; init; } = Description;
    [JsonPropertyName("vars")] public AuthEnvVarEntry[]? Vars { get; init; } = Vars;
    [JsonPropertyName("link")] public string? Link { get; init; } = Link;
}

/// <summary>Environment variable entry for agent-type auth methods.</summary>
public sealed record AuthEnvVarEntry(
    string Name,
    string? Label = null,
    bool? Secret = null,
    bool? Optional = null)
{
    [JsonPropertyName("name")] public string Name { get; init; } = Name;
    [JsonPropertyName("label")] public string? Label { get; init; } = Label;
    /// <summary>
    /// This is nullable so that a field that was never sent stays null instead of turning into an
    /// explicit false.
    /// </summary>
    [JsonPropertyName("secret")] public bool? Secret { get; init; } = Secret;
    [JsonPropertyName("optional")] public bool? Optional { get; init; } = Optional;
}

/// <summary>
/// Request parameters sent by the client to authenticate the user.
/// Per ACP draft spec: authenticate(methodId: string).
/// Only used when the agent advertises authMethods in its InitializeResult.
/// </summary>
public sealed record AuthenticateParams(string MethodId)
{
    [JsonPropertyName("methodId")] public string MethodId { get; init; } = MethodId;
}

/// <summary>
/// Response to the authenticate request.
/// Empty record whose presence indicates auth completion.
/// </summary>
public sealed record AuthenticateResult;

/// <summary>
/// Parameters for the new session request. Includes working directory and optional MCP server configs.
/// Per ACP draft spec, _meta is reserved for protocol extension data.
/// </summary>
public sealed record SessionNewParams(
    string WorkingDirectory,
    McpServerConfig[]? McpServers = null,
    string[]? AdditionalDirectories = null,
    JsonElement? Meta = null)
{
    /// <summary>
    /// The wire name is "cwd" rather than the property name, so renaming the property does not
    /// change the protocol.
    /// </summary>
    [JsonPropertyName("cwd")] public string WorkingDirectory { get; init; } = WorkingDirectory;
    [JsonPropertyName("mcpServers")] public McpServerConfig[]? McpServers { get; init; } = McpServers;
    [JsonPropertyName("additionalDirectories")] public string[]? AdditionalDirectories { get; init; } = AdditionalDirectories;
    /// <summary>
    /// This stays a raw JsonElement so extension data of any shape passes through without a fixed
    /// type. A null value means no extension data was given.
    /// </summary>
    [JsonPropertyName("_meta")] public JsonElement? Meta { get; init; } = Meta;
}

/// <summary>
/// Response from the server identifying the newly created session.
/// Per ACP draft spec, _meta is reserved for protocol extension data.
/// </summary>
public sealed record SessionNewResult(
    string SessionId,
    SessionModeState? Modes = null,
    SessionConfigOption[]? ConfigOptions = null,
    JsonElement? Meta = null)
{
    [JsonPropertyName("sessionId")] public string SessionId { get; init; } = SessionId;
    [JsonPropertyName("modes")] public SessionModeState? Modes { get; init; } = Modes;
    [JsonPropertyName("configOptions")] public SessionConfigOption[]? ConfigOptions { get; init; } = ConfigOptions;
    /// <summary>
    /// As in the request, extension data stays a raw JsonElement and null means none was sent.
    /// </summary>
    [JsonPropertyName("_meta")] public JsonElement? Meta { get; init; } = Meta;
}
