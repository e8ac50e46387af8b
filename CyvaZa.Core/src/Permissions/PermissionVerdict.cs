namespace CyvaZa.Core.Permissions;

/// <summary>Verdict of permission evaluation.</summary>
public enum PermissionVerdict
{
    /// <summary>
    /// Allow is the zero value, so an unset verdict reads as Allow.
    /// </summary>
    Allow,
    Deny,
    /// <summary>Surface to caller — CLI may prompt, ACP may <c>session/request_permission</c>.</summary>
    AskUser,
}
