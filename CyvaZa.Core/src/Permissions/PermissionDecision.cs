namespace CyvaZa.Core.Permissions;

/// <summary>
/// The outcome of permission evaluation: Allow, Deny, or AskUser with a reason.
/// </summary>
/// <param name="Verdict">The permission decision.</param>
/// <param name="Reason">Human-readable reason (populated for Deny and AskUser).</param>
public sealed record PermissionDecision(
    PermissionVerdict Verdict,
    string? Reason = null);
