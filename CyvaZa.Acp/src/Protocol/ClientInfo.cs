/*
 * Identifies a client by name and version; title is optional and defaults to null.
 */
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

public sealed record ClientInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("title")] string? Title = null);
