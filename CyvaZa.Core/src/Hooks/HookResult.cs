namespace CyvaZa.Core.Hooks;

/// <summary>
/// Result from executing a hook.
/// </summary>
/// <param name="ShouldAbort">True if the hook wants to abort the tool execution.</param>
/// <param name="Reason">Reason for abort or warning (surfaced to model/user).</param>
/// <param name="Output">Captured stdout from the hook command.</param>
public sealed record HookResult(
    bool ShouldAbort = false,
    string? Reason = null,
    string? Output = null);
