namespace CyvaZa.Core.Permissions;

/// <summary>
/// Represents the user's choice when prompted for tool execution permission.
/// </summary>
/// <param name="Action">Whether to allow or deny the tool execution.</param>
/// <param name="Pattern">For Allow: optionally widen to a wildcard pattern.</param>
/// <param name="Scope">Session-only (in-memory) or Persistent (written to config.json).</param>
public sealed record PermissionChoice(
    PermissionAction Action,
    string? Pattern = null,
    PersistenceScope Scope = PersistenceScope.Session);
