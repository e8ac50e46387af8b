namespace CyvaZa.Core.Permissions;

/// <summary>
/// Permission mode determines how tool calls are gated.
/// Order matches TypeScript: default → acceptEdits → plan → auto.
/// </summary>
public enum PermissionMode
{
    /// <summary>
    /// HandleMode cycles in this declaration order and wraps Auto back to Default.
    /// </summary>
    Default,
    AcceptEdits,
    Plan,
    Auto,
}
