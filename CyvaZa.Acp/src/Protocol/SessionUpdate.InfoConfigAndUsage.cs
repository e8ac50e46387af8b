using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Session info update notification.
/// </summary>
public sealed record SessionInfoUpdate(
    [property: JsonPropertyName("title")] string? Title = null,
    [property: JsonPropertyName("updatedAt")] string? UpdatedAt = null,
    [property: JsonPropertyName("_meta")] JsonElement? Meta = null) : SessionUpdate("session_info_update");

/// <summary>
/// Config option update notification.
/// </summary>
public sealed record ConfigOptionUpdate(
    [property: JsonPropertyName("configOptions")] SessionConfigOption[] ConfigOptions) : SessionUpdate("config_option_update");

/// <summary>
/// Usage update notification.
/// </summary>
public sealed record UsageUpdate(
    [property: JsonPropertyName("used")] long Used,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("cost")] UsageCost? Cost = null) : SessionUpdate("usage_update");

/// <summary>
/// Cost information for usage updates.
/// </summary>
public sealed record UsageCost(
    [property: JsonPropertyName("amount")] double Amount,
    [property: JsonPropertyName("currency")] string Currency);
