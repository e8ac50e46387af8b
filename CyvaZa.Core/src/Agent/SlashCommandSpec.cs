namespace CyvaZa.Core.Agent;

/// <summary>
/// Metadata for a single slash command. The single source of truth used by
/// the CLI dispatcher (<see cref="SlashCommandHandler"/>), the in-terminal
/// autocomplete (<c>SlashCommandCompletionHandler</c>), and the ACP integration
/// that exposes these commands to IDE clients via <c>session/update
/// available_commands_update</c>.
/// </summary>
/// <param name="Command">Lowercase slash-command literal, e.g. <c>"/help"</c>.</param>
/// <param name="Description">One-line summary surfaced in <c>/help</c> and the IDE command list.</param>
/// <param name="ArgumentHint">Optional placeholder for arguments (e.g. <c>"&lt;query&gt;"</c>, <c>"file/line"</c>). Null for no-argument commands.</param>
/// <param name="ExposeToIde">When false, the command is dispatched by the in-terminal CLI only and not advertised through ACP. <c>/clear</c>, <c>/quit</c>, <c>/exit</c>, and other terminal-resident commands should set this to false.</param>
public sealed record SlashCommandSpec(
    string Command,
    string Description,
    string? ArgumentHint = null,
    bool ExposeToIde = true);
