/*
 * Decides whether a tool call may run in the terminal UI. It combines the evaluator's verdict,
 * rules the user allowed during this session, and an interactive prompt. The evaluator answers
 * first. Only calls it neither allows nor denies reach the session rules and then the prompt. A
 * semaphore lets one prompt run at a time. Choosing "always allow" adds the rule to the session,
 * to the evaluator and, for Project or User scope, to the config file. Callbacks set by the UI
 * carry prompts, questions and progress messages out of the class.
 */
using System.Text.Json;
using CyvaZa.Core.Config;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Tools;

namespace CyvaZa.Tui;

public sealed class TuiToolContext : IToolContext
{
    /// <summary>
    /// Read-only after construction, and also passed to the config writer when a rule is saved.
    /// </summary>
    private string _working_directory;
    private PermissionEvaluator _permission_evaluator;
    /// <summary>
    /// Exact specifiers allowed this session, compared without regard to case.
    /// </summary>
    private readonly HashSet<string> _session_allowed;
    /// <summary>
    /// The same strings as _session_allowed, kept in order for wildcard matching. It also serves as
    /// the lock object for both collections.
    /// </summary>
    private readonly List<string> _session_patterns;
    /// <summary>
    /// Capacity of one, so only one permission prompt can be open at once.
    /// </summary>
    private readonly SemaphoreSlim _permission_gate;

    public TuiToolContext(
        string working_directory,
        PermissionMode initial_mode,
        PermissionEvaluator permission_evaluator)
    {
        _working_directory = working_directory;
        _permission_evaluator = permission_evaluator;
        CurrentPermissionMode = initial_mode;
        _session_allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _session_patterns = new List<string>();
        _permission_gate = new SemaphoreSlim(1, 1);
    }

    public string WorkingDirectory => _working_directory;

    public PermissionMode CurrentPermissionMode { get; set; }

    public bool IsPlanMode { get; set; }

    /// <summary>
    /// Receives the tool name, the display text and the option labels from GeneratePatterns, and
    /// returns the user's choice.
    /// </summary>
    public Func<string, string, string[], Task<PermissionChoice>>? OnPermissionRequest { get; set; }

    public Func<string, CancellationToken, Task<string>>? OnAskUser { get; set; }

    public Action<string>? OnProgress { get; set; }

    /// <summary>
    /// Mode and plan flag are read once, so a change made during the evaluation does not mix two
    /// states.
    /// </summary>
    public async Task<PermissionDecision> RequestPermissionAsync(ToolDescriptor tool, JsonElement input, CancellationToken cancellation_token, string? tool_call_id = null)
    {
        var effective_mode = CurrentPermissionMode;
        var in_plan_mode = IsPlanMode;
        var decision = _permission_evaluator.Evaluate(tool, input, effective_mode, in_plan_mode);

        // Any verdict other than Allow or Deny falls through to the session rules and the prompt.
        if (decision.Verdict == PermissionVerdict.Allow || decision.Verdict == PermissionVerdict.Deny)
        {
            return decision;
        }

        var tool_specifier = ToolSpecifier.BuildSpecifier(tool, input);
        // First check outside the gate so calls already covered by a session rule never wait
        // behind an open prompt. The short lock keeps it from reading the rules while an
        // always-allow adds to them.
        bool covered;
        lock (_session_patterns) covered = _session_allowed.Contains(tool_specifier) || MatchesAnySessionPattern(tool_specifier);
        if (covered)
        {
            return new PermissionDecision(PermissionVerdict.Allow);
        }

        // With no prompt handler, an undecided call is denied instead of waiting.
        if (OnPermissionRequest is null)
        {
            return new PermissionDecision(PermissionVerdict.Deny, "No permission handler available in TUI mode.");
        }

        // If cancellation fires while waiting, WaitAsync throws before the try block, so Release
        // is never called for a gate that was not taken.
        await _permission_gate.WaitAsync(cancellation_token);
        try
        {
            // Checked again because a prompt that ended while this call waited may have added a
            // covering rule. No lock is needed here, since ApplyAlwaysAllow only runs while the
            // gate is held.
            if (_session_allowed.Contains(tool_specifier) || MatchesAnySessionPattern(tool_specifier))
            {
                return new PermissionDecision(PermissionVerdict.Allow);
            }

            var display_text = ToolSpecifier.FormatDisplay(tool, input);
            var pattern_options = GeneratePatterns(tool, input);
            var choice = await OnPermissionRequest(tool.Name, display_text, pattern_options);

            return choice.Action switch
            {
                PermissionAction.AllowOnce => new PermissionDecision(PermissionVerdict.Allow),
                PermissionAction.AlwaysAllow => ApplyAlwaysAllow(choice.Pattern ?? tool_specifier, choice.Scope),
                PermissionAction.Deny => new PermissionDecision(PermissionVerdict.Deny, "Denied by user."),
                _ => new PermissionDecision(PermissionVerdict.Deny, "Denied by user."),
            };
        }
        finally
        {
            _permission_gate.Release();
        }
    }

    /// <summary>
    /// Updates the session set, the pattern list and the evaluator. Project or User scope also
    /// writes to config. A failed write is only reported through progress, and the rule still holds
    /// for the session.
    /// </summary>
    private PermissionDecision ApplyAlwaysAllow(string pattern, PersistenceScope scope)
    {
        lock (_session_patterns)
        {
            _session_allowed.Add(pattern);
            _session_patterns.Add(pattern);
        }
        _permission_evaluator.AddAllowRule(pattern);

        if (scope == PersistenceScope.Project || scope == PersistenceScope.User)
        {
            try
            {
                var allow_scope = scope == PersistenceScope.Project
                    ? ConfigWriter.AllowScope.Project
                    : ConfigWriter.AllowScope.User;
                ConfigWriter.AppendAllowRule(allow_scope, _working_directory, pattern);
            }
            catch (Exception ex)
            {
                OnProgress?.Invoke($"  Failed to persist allow rule: {ex.Message}");
            }
        }

        return new PermissionDecision(PermissionVerdict.Allow);
    }

    /// <summary>
    /// Callers must hold the lock on _session_patterns or the gate, because ApplyAlwaysAllow adds
    /// to the list.
    /// </summary>
    private bool MatchesAnySessionPattern(string specifier)
    {
        foreach (var pattern in _session_patterns)
        {
            if (ToolSpecifier.WildcardMatch(specifier, pattern))
            {
                return true;
            }
        }

        return false;
    }

    public async Task<string> AskUserAsync(string question, CancellationToken cancellation_token)
    {
        if (OnAskUser is not null)
        {
            return await OnAskUser(question, cancellation_token);
        }

        // With no handler set, the tool gets an empty answer instead of an exception.
        return "";
    }

    public void ReportProgress(string message)
    {
        OnProgress?.Invoke(message);
    }

    /// <summary>
    /// Builds the prompt's option labels from narrowest to widest. For a specifier Read(src/a/b.cs)
    /// it returns "Allow this once", Read(src/a/b.cs), Read(src/a*), Read(src*), Read(*) and
    /// "Deny".
    /// </summary>
    public static string[] GeneratePatterns(ToolDescriptor tool, JsonElement input)
    {
        var options = new List<string> { "Allow this once" };

        var specifier = ToolSpecifier.BuildSpecifier(tool, input);
        if (specifier.Contains('('))
        {
            var paren_open = specifier.IndexOf('(');
            var tool_base = specifier[..paren_open];
            // Takes the text after the first '(' and drops the last character, so the specifier is
            // assumed to end in ')'.
            var argument = specifier[(paren_open + 1)..^1];
            options.Add($"Always allow: {specifier}");

            // A '/' anywhere means path segments; otherwise the argument is split on spaces. For
            // example, "git commit -m x" gives the prefixes "git commit -m", "git commit" and
            // "git".
            var delimiters = argument.Contains('/') ? argument.Split('/') : argument.Split(' ');
            if (delimiters.Length > 1)
            {
                // Counting down from the longest prefix keeps the options ordered from most to
                // least specific.
                for (int i = delimiters.Length - 1; i >= 1; i--)
                {
                    var prefix = string.Join(argument.Contains('/') ? '/' : ' ', delimiters[..i]);
                    options.Add($"Always allow: {tool_base}({prefix}*)");
                }
            }

            options.Add($"Always allow: {tool_base}(*)");
        }
        else
        {
            // A specifier without parentheses offers only a rule for the whole tool.
            options.Add($"Always allow: {tool.Name}");
        }

        options.Add("Deny");
        return options.ToArray();
    }
}
