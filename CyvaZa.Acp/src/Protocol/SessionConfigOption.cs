using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// A configurable session option, returned by session methods.
/// Currently only supports select-style options with a list of possible values.
/// </summary>
public sealed record SessionConfigOption(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("currentValue")] string CurrentValue,
    [property: JsonPropertyName("options")] SessionConfigOptionValue[] Options,
    [property: JsonPropertyName("category")] string? Category = null,
    [property: JsonPropertyName("description")] string? Description = null);

/// <summary>
/// A select-style session config option value.
/// </summary>
public sealed record SessionConfigOptionValue(
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string? Description = null);
