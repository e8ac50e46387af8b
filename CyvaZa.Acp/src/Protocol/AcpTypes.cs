using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Session mode state for mode selection UI.
/// </summary>
public sealed record SessionModeState(
    [property: JsonPropertyName("currentModeId")] string CurrentModeId,
    [property: JsonPropertyName("availableModes")] SessionModeInfo[] AvailableModes);

/// <summary>
/// Information about a session mode.
/// </summary>
public sealed record SessionModeInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string? Description = null);

/// <summary>
/// Parameters for setting session mode.
/// </summary>
public sealed record SessionSetModeParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("modeId")] string ModeId);

/// <summary>
/// Parameters for setting a configuration option.
/// </summary>
public sealed record SessionSetConfigOptionParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("configId")] string OptionId,
    [property: JsonPropertyName("value")] string Value);
