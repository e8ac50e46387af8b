namespace CyvaZa.Core.Permissions;

/// <summary>
/// A single permission rule that maps a tool pattern to a verdict.
/// </summary>
/// <param name="ToolPattern">Tool name or pattern with wildcards (e.g. "Bash(git:*)", "Read(./secrets/**)").</param>
/// <param name="Verdict">What to do when the pattern matches: Allow, Deny, or AskUser.</param>
/// <param name="Reason">Optional human-readable reason for the rule (used in deny/ask messages).</param>
public sealed record PermissionRule(
    string ToolPattern,
    PermissionVerdict Verdict,
    string? Reason = null);
