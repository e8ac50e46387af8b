namespace CyvaZa.Core.Hooks;

/// <summary>Native hook extension points dispatched by the hook runner.</summary>
public enum HookType
{
    /// <summary>
    /// Values are implicit ints in declaration order, so inserting a member shifts the later ones.
    /// </summary>
    PreToolUse,
    PostToolUse,
    SessionStart,
    Stop,
}
