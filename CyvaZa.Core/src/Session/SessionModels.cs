namespace CyvaZa.Core.Session;

/// <summary>
/// A persisted session with its conversation history.
/// </summary>
public sealed record SessionRecord(
    string Id,
    string WorkingDirectory,
    string Model,
    string? Title,
    DateTime CreatedAt,
    DateTime LastActiveAt,
    double TotalCostUsd,
    int TotalInputTokens,
    int TotalOutputTokens,
    string? PermissionMode = null);

/// <summary>
/// A page of sessions returned from a cursor-based listing query.
/// </summary>
public sealed record SessionListPage(
    IReadOnlyList<SessionRecord> Sessions,
    string? NextCursor);
