using System.Collections.Concurrent;

namespace CyvaZa.Core.Tools.BuiltIn;

/// <summary>A task tracked by TaskCreate/TaskUpdate; Priority is high, medium or low.</summary>
public sealed record TaskItem(string Id, string Subject, string Description, string Status, string Priority);

/// <summary>
/// Process-wide task list shared by the task tools and the ACP plan updates. Concurrent, since
/// tools of one batch may run in parallel.
/// </summary>
public static class TaskStore
{
    public static ConcurrentDictionary<string, TaskItem> Tasks { get; } = new();
}
