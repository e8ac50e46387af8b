namespace CyvaZa.Core.Permissions;

/// <summary>
/// Persists <c>Always allow</c> / <c>Always deny</c> decisions back to the
/// permission store. Split from <see cref="PermissionEvaluator"/> because evaluation
/// is synchronous by design (it runs on every tool call) while persistence
/// involves file IO and JSON round-trips — the two concerns should not share
/// a signature. Keeping them split also lets host add non-writable stores (a
/// system-managed check, a policy file) without stubbing a dead persist path.
/// </summary>
public interface IPermissionRulePersister
{
    /// <summary>
    /// Appends an allow rule for <paramref name="specifier"/> (e.g.
    /// <c>"Bash"</c>, <c>"Bash(git status)"</c>). No-op when the rule is already
    /// present — caller does not need to check first.
    /// </summary>
    void PersistAllow(string specifier);

    /// <summary>Persists a deny rule — mirror of <see cref="PersistAllow"/>.</summary>
    void PersistDeny(string specifier);
}
