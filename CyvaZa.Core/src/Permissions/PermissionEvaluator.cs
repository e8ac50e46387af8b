using CyvaZa.Core.Tools;

namespace CyvaZa.Core.Permissions;

/// <summary>
/// Evaluates tool permission based on current permission mode, Plan mode, and rules.
/// </summary>
public sealed class PermissionEvaluator
{
    private readonly List<PermissionRule> _deny_rules = new();
    private readonly List<PermissionRule> _ask_rules = new();
    private readonly List<PermissionRule> _allow_rules = new();

    public PermissionEvaluator(IReadOnlyList<PermissionRule>? rules = null)
    {
        if (rules == null)
            return;

        foreach (var rule in rules)
        {
            // Verdicts outside these three cases are dropped without error.
            switch (rule.Verdict)
            {
                case PermissionVerdict.Deny:
                    _deny_rules.Add(rule);
                    break;
                case PermissionVerdict.AskUser:
                    _ask_rules.Add(rule);
                    break;
                case PermissionVerdict.Allow:
                    _allow_rules.Add(rule);
                    break;
            }
        }
    }

    /// <summary>
    /// Adds a session-local allow rule at runtime without restarting the agent.
    /// The rule takes effect immediately for subsequent <see cref="Evaluate"/> calls.
    /// </summary>
    public void AddAllowRule(string pattern)
    {
        // Blank patterns are ignored, since one would never match a specifier.
        if (string.IsNullOrWhiteSpace(pattern))
            return;

        // Avoid exact duplicates in the session rule list.
        foreach (var existing in _allow_rules)
        {
            // Duplicate checking is ordinal and case-sensitive, so "bash" and "Bash" are both
            // kept.
            if (existing.ToolPattern == pattern)
                return;
        }

        // Appended last, so deny and ask rules still outrank a session approval.
        _allow_rules.Add(new PermissionRule(pattern, PermissionVerdict.Allow, Reason: null));
    }

    /// <summary>
    /// The deny counterpart of <see cref="AddAllowRule"/>: an "always reject" holds at once for every
    /// session sharing this evaluator, not only after a restart reads the saved rule.
    /// </summary>
    public void AddDenyRule(string pattern) => _deny_rules.Add(new PermissionRule(pattern, PermissionVerdict.Deny, Reason: null));

    /// <summary>
    /// Evaluates whether a tool invocation should be permitted.
    /// </summary>
    public PermissionDecision Evaluate(
        ToolDescriptor tool,
        System.Text.Json.JsonElement input,
        PermissionMode mode,
        bool is_plan_mode)
    {
        // Plan mode: deny mutating tools
        if (is_plan_mode && tool.IsMutating && tool.RequiresPermission)
        {
            return new PermissionDecision(
                PermissionVerdict.Deny,
                "Plan mode active — mutating tools are disabled.");
        }

        // Check explicit rules first (deny > ask_user > allow)
        var specifier = ToolSpecifier.BuildSpecifier(tool, input);

        // Deny is checked first, and the first matching rule in each list wins, so a deny always
        // beats a broader allow.
        foreach (var rule in _deny_rules)
        {
            if (MatchesPattern(specifier, rule.ToolPattern))
                return new PermissionDecision(PermissionVerdict.Deny, rule.Reason ?? $"Denied by rule: {rule.ToolPattern}");
        }

        foreach (var rule in _ask_rules)
        {
            if (MatchesPattern(specifier, rule.ToolPattern))
                return new PermissionDecision(PermissionVerdict.AskUser, rule.Reason ?? $"Requires approval: {rule.ToolPattern}");
        }

        // Tools that need no permission run unasked in every mode unless a deny or ask rule matched.
        if (!tool.RequiresPermission)
            return new PermissionDecision(PermissionVerdict.Allow);

        foreach (var rule in _allow_rules)
        {
            if (MatchesPattern(specifier, rule.ToolPattern))
                return new PermissionDecision(PermissionVerdict.Allow);
        }

        // Fall back to mode defaults
        return EvaluateByMode(tool, mode);
    }

    /// <summary>
    /// Reached only when no rule matches. Under AcceptEdits only "Write" and "Edit" run unasked;
    /// everything else, and any unknown mode, asks the user.
    /// </summary>
    private static PermissionDecision EvaluateByMode(ToolDescriptor tool, PermissionMode mode)
    {
        return mode switch
        {
            PermissionMode.Auto => new PermissionDecision(PermissionVerdict.Allow),
            PermissionMode.Plan => tool.IsMutating
                ? new PermissionDecision(PermissionVerdict.Deny, "Plan mode — writes not allowed.")
                : new PermissionDecision(PermissionVerdict.Allow),
            PermissionMode.AcceptEdits => tool.Name is "Write" or "Edit"
                ? new PermissionDecision(PermissionVerdict.Allow)
                : new PermissionDecision(PermissionVerdict.AskUser),
            _ => new PermissionDecision(PermissionVerdict.AskUser)
        };
    }

    /// <summary>
    /// Matching order: exact string, then wildcard, then tool name only. The "Bash" pattern matches
    /// "bash(ls)" case-insensitively, while a pattern with parentheses and no '*' must match
    /// exactly.
    /// </summary>
    private static bool MatchesPattern(string specifier, string pattern)
    {
        // Exact match (for single-value rules like "Read(src/Program.cs)")
        if (pattern == specifier) return true;

        // If pattern contains wildcards, do wildcard matching
        if (pattern.Contains('*'))
        {
            return ToolSpecifier.WildcardMatch(specifier, pattern);
        }

        // If pattern is just the tool name (no parens), match the tool name prefix
        // e.g. pattern "Bash" should match specifier "Bash(echo hello)"
        if (!specifier.Contains('('))
        {
            // Specifier has no value part, compare directly
            return string.Equals(specifier, pattern, StringComparison.OrdinalIgnoreCase);
        }

        // Extract tool name from specifier: "Bash(git:*)" → "Bash"
        var specTool = specifier[..specifier.IndexOf('(')];
        // A pattern such as "Bash(x)" never equals a bare tool name, so it matches only through
        // the exact check above.
        return string.Equals(specTool, pattern, StringComparison.OrdinalIgnoreCase);
    }
}
