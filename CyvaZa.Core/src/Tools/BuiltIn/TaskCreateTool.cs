/*
 * Three tools share the static TaskStore.Tasks map keyed by task id. TaskCreateTool adds an entry
 * with status 'pending', TaskUpdateTool stores a changed copy under the same id, and TaskListTool
 * prints the entries. Entries are TaskItem records, so updates build a new value with 'with' and
 * write it back instead of changing the stored one. Priority passes through NormalisePriority on
 * both create and update, so stored priorities stay within high, low and medium.
 */
using CyvaZa.Core.Tools;
namespace CyvaZa.Core.Tools.BuiltIn;

/// <summary>
/// Creates a tracked task. Forwards the optional
/// <c>priority</c> field to the shared <see cref="TaskStore"/> so the editor
/// plan view can render relative priorities.
/// </summary>
public sealed class TaskCreateTool : ITool
{
    static readonly System.Text.Json.JsonElement Schema = System.Text.Json.JsonDocument.Parse("""
{
    "type": "object",
    "properties": {
        "subject": { "type": "string", "description": "Short title for the task" },
        "description": { "type": "string", "description": "Detailed description of what needs to be done" },
        "priority": { "type": "string", "enum": ["low", "medium", "high"], "description": "Relative priority for IDE plan rendering. Defaults to medium." }
    },
    "required": ["subject"]
}
""").RootElement.Clone();

    public ToolDescriptor Descriptor { get; } = new(
        Name: "TaskCreate",
        Description: "Creates a tracked task for organizing multi-step work. Returns the task ID.",
        InputSchema: Schema, IsMutating: false, RequiresPermission: false, Category: ToolCategory.BuiltIn);

    public Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement input,
        IToolContext context,
        CancellationToken cancellation_token)
    {
        var subject = input.TryGetProperty("subject", out var s) ? s.GetString() : null;
        var description = input.TryGetProperty("description", out var d) ? d.GetString() : null;
        // A missing, null or unknown priority becomes medium. 'HIGH' becomes high, because
        // NormalisePriority lowers the case before matching.
        var priority = NormalisePriority(
            input.TryGetProperty("priority", out var p) ? p.GetString() : null);

        if (string.IsNullOrWhiteSpace(subject))
            return Task.FromResult(new ToolResult("subject is required", IsError: true, IsRecoverable: true));

        // The id is the first 8 of the 32 hex digits that format "N" produces, which has no
        // hyphens.
        var id = Guid.NewGuid().ToString("N")[..8];
        // A missing description is stored as an empty string, and every new task starts as
        // pending.
        TaskStore.Tasks[id] = new TaskItem(id, subject, description ?? "", "pending", priority);

        return Task.FromResult(new ToolResult($"Task created: {id} — {subject}"));
    }

    /// <summary>
    /// Normalises a raw priority string into one of
    /// <c>high</c>, <c>low</c>, <c>medium</c>. Missing / unrecognised values resolve to
    /// <c>medium</c> so the editor plan view always has a renderable priority.
    /// </summary>
    internal static string NormalisePriority(string? raw) => raw?.ToLowerInvariant() switch
    {
        "high" => "high",
        "low" => "low",
        _ => "medium",
    };
}

/// <summary>Updates a tracked task's status.</summary>
public sealed class TaskUpdateTool : ITool
{
    static readonly System.Text.Json.JsonElement Schema = System.Text.Json.JsonDocument.Parse("""
{
    "type": "object",
    "properties": {
        "task_id": { "type": "string", "description": "The task ID to update" },
        "status": { "type": "string", "description": "New status: pending, in_progress, completed" },
        "priority": { "type": "string", "enum": ["low", "medium", "high"], "description": "Update the task priority. Optional." }
    },
    "required": ["task_id", "status"]
}
""").RootElement.Clone();

    public ToolDescriptor Descriptor { get; } = new(
        Name: "TaskUpdate",
        Description: "Updates the status of a tracked task.",
        InputSchema: Schema, IsMutating: false, RequiresPermission: false, Category: ToolCategory.BuiltIn);

    public Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement input,
        IToolContext context,
        CancellationToken cancellation_token)
    {
        var id = input.TryGetProperty("task_id", out var t) ? t.GetString() : null;
        var status = input.TryGetProperty("status", out var s) ? s.GetString() : null;
        var priority = input.TryGetProperty("priority", out var p) ? p.GetString() : null;

        // Status is not checked against the values named in the schema, so any non-blank string is
        // stored as given.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(status))
            return Task.FromResult(new ToolResult("task_id and status are required", IsError: true, IsRecoverable: true));

        if (!TaskStore.Tasks.TryGetValue(id, out var existing))
            return Task.FromResult(new ToolResult($"Task not found: {id}", IsError: true, IsRecoverable: true));

        // A blank priority keeps the existing one. A non-blank but unknown value such as 'urgent'
        // resets it to medium through NormalisePriority.
        var updated = existing with { Status = status };
        if (!string.IsNullOrWhiteSpace(priority))
            updated = updated with { Priority = TaskCreateTool.NormalisePriority(priority) };

        TaskStore.Tasks[id] = updated;
        // The reply echoes only the new status, even when the priority also changed.
        return Task.FromResult(new ToolResult($"Task {id} updated to: {status}"));
    }
}

/// <summary>Lists all tracked tasks.</summary>
public sealed class TaskListTool : ITool
{
    static readonly System.Text.Json.JsonElement Schema = System.Text.Json.JsonDocument.Parse("""
{
    "type": "object",
    "properties": {},
    "required": []
}
""").RootElement.Clone();

    public ToolDescriptor Descriptor { get; } = new(
        Name: "TaskList",
        Description: "Lists all tracked tasks with their status.",
        InputSchema: Schema, IsMutating: false, RequiresPermission: false, Category: ToolCategory.BuiltIn);

    public Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement input,
        IToolContext context,
        CancellationToken cancellation_token)
    {
        // An empty store gets a plain reply rather than an error.
        if (TaskStore.Tasks.IsEmpty)
            return Task.FromResult(new ToolResult("No tasks."));

        // Each line shows status, id and subject only; description and priority are stored but not
        // printed here.
        var lines = TaskStore.Tasks.Values.Select(t =>
            $"[{t.Status}] {t.Id}: {t.Subject}");

        return Task.FromResult(new ToolResult(string.Join("\n", lines)));
    }
}
