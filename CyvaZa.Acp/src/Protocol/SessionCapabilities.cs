using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Session capabilities supported by the agent.
/// </summary>
/// <param name="Close">Whether the agent supports `session/close`.</param>
/// <param name="List">Whether the agent supports `session/list`.</param>
/// <param name="Resume">Whether the agent supports `session/resume`.</param>
/// <param name="Fork">Whether the agent supports `session/fork`.</param>
public sealed record SessionCapabilities(
    [property: JsonPropertyName("close")] EmptyCapability? Close = null,
    [property: JsonPropertyName("list")] EmptyCapability? List = null,
    [property: JsonPropertyName("resume")] EmptyCapability? Resume = null,
    [property: JsonPropertyName("fork")] EmptyCapability? Fork = null);
