namespace CyvaZa.Core.SubAgents;

/// <summary>
/// Definition of a sub-agent that can be spawned by the parent agent.
/// </summary>
public sealed record SubAgentDefinition(
    string Name,
    string Description,
    string SystemPrompt,
    IReadOnlyList<string> AllowedTools,
    string? Model = null);
