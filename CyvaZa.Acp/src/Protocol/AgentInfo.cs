/*
 * Identifies an agent by name, title and version, all required, under the JSON fields name, title
 * and version.
 */
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

public sealed record AgentInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("version")] string Version);
