using System.Text.Json.Serialization;
using CyvaZa.Acp.Protocol.Json;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// The user's answer to session/request_permission, tagged by "outcome" rather than "type"; the
/// converter writes and reads the two forms by hand.
/// </summary>
[JsonConverter(typeof(PermissionOutcomeJsonConverter))]
public abstract record PermissionOutcome(
    [property: JsonPropertyName("outcome")] string Outcome);

/// <summary>
/// OptionId is one of the ids offered in the request, not its kind.
/// </summary>
public sealed record SelectedPermissionOutcome(
    [property: JsonPropertyName("optionId")] string OptionId) : PermissionOutcome("selected");

/// <summary>
/// Sent when the prompt turn was cancelled before the user chose.
/// </summary>
public sealed record CancelledPermissionOutcome() : PermissionOutcome("cancelled");

/// <summary>
/// Kind is one of <see cref="PermissionOptionKinds"/>; clients use it to pick the button's look,
/// while the answer names the OptionId.
/// </summary>
public sealed record PermissionOption(
    [property: JsonPropertyName("optionId")] string OptionId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] string Kind);

/// <summary>
/// ToolCall describes the call awaiting approval, so the client can show it in its dialog.
/// </summary>
public sealed record RequestPermissionParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("toolCall")] ToolCallStartUpdate ToolCall,
    [property: JsonPropertyName("options")] PermissionOption[] Options);

/// <summary>
/// Outcome is nullable so a client that leaves it out reads as cancelled, not as a failed call.
/// </summary>
public sealed record RequestPermissionResult(
    [property: JsonPropertyName("outcome")] PermissionOutcome? Outcome);
