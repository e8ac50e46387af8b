namespace CyvaZa.Core.Permissions;

/// <summary>
/// Surface-level an answer to a permission prompt. Composed with the
/// tool descriptor + input shape upstream to become a
/// <see cref="PermissionDecision"/>.
///
/// Names mirror the ACP <c>session/request_permission</c> wire schema so the
/// ACP surface can serialize the chosen <c>optionId</c> directly into one of
/// these enum values without translation:
///   allow_once   → <see cref="AllowOnce"/>
///   allow_always → <see cref="AlwaysAllow"/>
///   reject_once  → <see cref="Deny"/>  (mapped server-side; the user
///                                       explicitly chose to reject this
///                                       single call)
///   cancelled    → (handled separately via <see cref="PermissionVerdict.Deny"/>)
///
/// AlwaysAllow / Deny must trigger a persist via
/// <see cref="IPermissionRulePersister"/>; AllowOnce must NOT persist.
/// </summary>
public enum PermissionAction
{
    /// <summary>
    /// AllowOnce is the zero value, so an unset PermissionAction reads as AllowOnce, the one choice
    /// that must not be persisted.
    /// </summary>
    AllowOnce,
    AlwaysAllow,
    Deny,
}
