using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Notifies the client of a change in the current operational mode.
/// </summary>
public sealed record CurrentModeUpdate(
    [property: JsonPropertyName("currentModeId")] string CurrentModeId
) : SessionUpdate("current_mode_update");
