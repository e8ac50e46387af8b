/*
 * Console-backed tool context. A permission request first goes to the PermissionEvaluator, and
 * only a verdict other than Allow or Deny moves on to the always-allow set for this session and
 * then an interactive y/N/a prompt. Questions to the user and progress lines are also written to
 * the console, and the color is reset even if the write throws. When stdin is redirected, nothing
 * is prompted: permission is denied and questions get an empty answer.
 */
using System.Text.Json;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Tools;

namespace CyvaZa.Core.Agent;

public sealed class ConsoleToolContext : IToolContext
{
    private string _working_directory;
    private PermissionEvaluator _permission_evaluator;
    /// <summary>
    /// Holds tool specifiers answered with "always", compared case-insensitively and kept for the
    /// life of this instance.
    /// </summary>
    private readonly HashSet<string> _session_allowed;

    public ConsoleToolContext(string working_directory, PermissionMode initial_mode, PermissionEvaluator permission_evaluator)
    {
        _working_directory = working_directory;
        _permission_evaluator = permission_evaluator;
        CurrentPermissionMode = initial_mode;
        _session_allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public string WorkingDirectory => _working_directory;
    public PermissionMode CurrentPermissionMode { get; set; }
    public bool IsPlanMode { get; set; }

    public async Task<PermissionDecision> RequestPermissionAsync(ToolDescriptor tool, JsonElement input, CancellationToken cancellation_token, string? tool_call_id = null)
    {
        // Evaluate policy first - denied/allowed don't need user prompt
        var decision = _permission_evaluator.Evaluate(tool, input, CurrentPermissionMode, IsPlanMode);
        if (decision.Verdict is PermissionVerdict.Allow or PermissionVerdict.Deny)
            return decision;

        // Check session-level always-allow cache
        var tool_key = ToolSpecifier.BuildSpecifier(tool, input);
        if (_session_allowed.Contains(tool_key))
            return new PermissionDecision(PermissionVerdict.Allow);

        if (Console.IsInputRedirected)
            return new PermissionDecision(PermissionVerdict.Deny, "Permission denied: stdin is redirected.");

        var answer = await ReadLineWithCancellation(
            $"  Allow {tool.Name}? [y/N/a(lways)] ",
            ConsoleColor.Yellow, cancellation_token);

        // Anything other than y/yes/a/always falls to Deny, including an empty line or null at end
        // of input.
        answer = answer?.Trim().ToLowerInvariant();
        if (answer is "a" or "always")
        {
            _session_allowed.Add(tool_key);
            return new PermissionDecision(PermissionVerdict.Allow);
        }
        return answer is "y" or "yes"
            ? new PermissionDecision(PermissionVerdict.Allow)
            : new PermissionDecision(PermissionVerdict.Deny, "Denied by user.");
    }

    public async Task<string> AskUserAsync(string question, CancellationToken cancellation_token)
    {
        if (Console.IsInputRedirected)
            return "";
        var answer = await ReadLineWithCancellation($"  {question}: ", ConsoleColor.Cyan, cancellation_token);
        // A null from ReadLine at end of input becomes an empty string, the same as redirected
        // stdin.
        return answer ?? "";
    }

    public void ReportProgress(string message)
    {
        Console.ForegroundColor = ConsoleColor.DarkGray;
        try { Console.WriteLine($"  {message}"); }
        finally { Console.ResetColor(); }
    }

    /// <summary>
    /// Reads a line from Console with cancellation support.
    /// Since Console.ReadLine is not cancellable, the read runs on a task and the wait for it is cancellable.
    /// </summary>
    private static async Task<string?> ReadLineWithCancellation(string prompt, ConsoleColor color, CancellationToken ct)
    {
        Console.ForegroundColor = color;
        try { Console.Write(prompt); }
        finally { Console.ResetColor(); }

        var read_task = Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            return Console.ReadLine();
        }, ct);

        // On cancellation WaitAsync throws OperationCanceledException to the caller, while
        // Console.ReadLine keeps blocking on its pool thread.
        return await read_task.WaitAsync(ct);
    }
}
