using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Notifies the client that the set of available commands has changed.
/// </summary>
public sealed record AvailableCommandsUpdate(
    [property: JsonPropertyName("availableCommands")] AvailableCommand[] AvailableCommands
) : SessionUpdate("available_commands_update");

/// <summary>
/// One entry in the command list. Input stays raw JSON so its shape passes through unchanged, and
/// it is null when not given.
/// </summary>
public sealed record AvailableCommand(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("input")] JsonElement? Input = null);
