using System.Linq;
namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Renders tool call start/completion to the transcript with a tool header line
/// and a condensed output subtree via the ⎿ glyph.
/// </summary>
internal sealed class ToolCallRenderer
{
    private readonly IScrollbackSink _sink;
    /// <summary>
    /// Keyed by call id, so parallel calls of one tool each keep their own input.
    /// </summary>
    private readonly Dictionary<string, ToolCallState> _active_tools = new();
    /// <summary>
    /// A stack, so Ctrl+O expands the newest folded output first.
    /// </summary>
    private readonly Stack<CollapsedEntry> _collapsed = new();
    private const string AssistantGlyph = "●";
    private const string SubtreeGlyph = "⎿";

    /// <summary>
    /// Terminal height used to size the output-subtree line cap; defaults to 24.
    /// </summary>
    public int TerminalHeight { get; set; } = 24;

    public ToolCallRenderer(IScrollbackSink sink)
    {
        _sink = sink;
    }

    public void Start(string call_id, string name, string input)
    {
        _active_tools[call_id] = new ToolCallState(name, input, DateTime.UtcNow);
    }

    public string? ActiveToolDisplay()
    {
        if (_active_tools.Count == 0) return null;
        // Shows the most recently started of the running tools.
        var recent = _active_tools.Values.OrderByDescending(s => s.StartTime).First();
        var formatted = ToolArgFormatter.Format(recent.Name, recent.Input);
        return string.IsNullOrEmpty(formatted) ? recent.Name : $"{recent.Name}({formatted})";
    }

    /// <summary>
    /// Emit the tool call header and (for recognized tools) the output
    /// subtree. Header line: "● Name(args) (elapsed)". Output lines use the
    /// ⎿ subtree glyph condensed per the compaction-cap rules.
    /// </summary>
    public void Complete(string call_id, string name, Core.Tools.ToolResult result)
    {
        using var _ = _sink.BeginBatch();
        var elapsed = TimeSpan.Zero;
        var rawInput = "";

        // When Complete arrives with no matching Start, elapsed stays zero and the args are
        // formatted from empty input.
        if (_active_tools.Remove(call_id, out var state))
        {
            elapsed = DateTime.UtcNow - state.StartTime;
            rawInput = state.Input;
        }

        var formatted = ToolArgFormatter.Format(name, rawInput);
        var elapsedText = TimeFormat.Elapsed(elapsed);
        var timingChip = $" [{ThemeColors.Markup.Dim}]({elapsedText})[/]";
        var headerColor = result.IsError ? ThemeColors.Markup.Error : ThemeColors.Markup.Accent;
        var header = string.IsNullOrEmpty(formatted)
            ? $"[{headerColor}]{AssistantGlyph}[/] [bold]{MarkupEscape.For(name)}[/]{timingChip}"
            : $"[{headerColor}]{AssistantGlyph}[/] [bold]{MarkupEscape.For(name)}[/]([{ThemeColors.Markup.Tool}]{MarkupEscape.For(formatted)}[/]){timingChip}";

        _sink.WriteLine();
        _sink.MarkupLine(header);

        if (result.IsError)
        {
            AppendErrorSubtree(result.Content);
            // Errors only get the short red subtree; nothing is folded, so Ctrl+O cannot recover
            // the rest of the error.
            return;
        }

        switch (name)
        {
            case "Edit":
                // Edit output is drawn as a diff built from the call's input, not from
                // result.Content.
                DiffRenderer.AppendInlineDiff(rawInput, ComputeOutputCap(), _collapsed, _sink);
                break;
            case "Bash" or "Read" or "Grep" or "Glob" or "LS":
                AppendOutputSubtree(result.Content);
                break;
            case "Write":
                AppendOutputSubtree(ToolArgFormatter.FormatWriteSummary(rawInput));
                break;
            // Agent output is deliberately omitted; only the header is shown.
            case "Agent":
                break;
        }
    }

    /// <summary>
    /// Expand the most recent collapsed output (from Ctrl+O). Pops from the
    /// stack so repeated presses walk back through history. Returns true if
    /// there was something to expand.
    /// </summary>
    public bool ExpandLastCollapsed()
    {
        using var _ = _sink.BeginBatch();
        // Each press pops one entry, so an expanded block cannot be expanded again.
        if (_collapsed.Count == 0) return false;
        var entry = _collapsed.Pop();
        _sink.MarkupLine($"  [{ThemeColors.Markup.Dim}]{SubtreeGlyph} (expanded)[/]");
        foreach (var fullLine in entry.FullLines)
        {
            // Expanded lines are only right-trimmed, not cut to 200 columns like the first view.
            var trimmed = fullLine.TrimEnd();
            _sink.MarkupLine($"  [{ThemeColors.Markup.Dim}]{SubtreeGlyph} {MarkupEscape.For(trimmed)}[/]");
        }
        return true;
    }

    public void Reset()
    {
        _active_tools.Clear();
        _collapsed.Clear();
    }

    /// <summary>
    /// Append the first N lines of tool output under a ⎿ subtree glyph, where
    /// N is ComputeOutputCap() — a fraction of TerminalHeight floored at 8.
    /// Lines longer than 200 chars are truncated; any overflow past the cap is
    /// collapsed with a hint to press Ctrl+O.
    /// </summary>
    private void AppendOutputSubtree(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return;
        // TrimEnd first, so trailing blank lines neither count towards the cap nor appear as
        // folded lines.
        var lines = content.Replace("\r", "").TrimEnd().Split('\n');
        var cap = ComputeOutputCap();
        var shown = Math.Min(lines.Length, cap);
        for (int i = 0; i < shown; i++)
        {
            var truncated = MarkupMeasure.TruncateByWidth(lines[i], 200);
            _sink.MarkupLine($"  [{ThemeColors.Markup.Dim}]{SubtreeGlyph} {MarkupEscape.For(truncated.TrimEnd())}[/]");
        }
        var remaining = lines.Length - shown;
        if (remaining > 0)
        {
            var collapsed = new List<string>(remaining);
            // Only the lines past the cap are stored; the ones already shown are not repeated on
            // expand.
            for (int i = shown; i < lines.Length; i++) collapsed.Add(lines[i]);
            _collapsed.Push(new CollapsedEntry(collapsed));
            _sink.MarkupLine($"  [{ThemeColors.Markup.Dim}]{SubtreeGlyph} … press Ctrl+O to expand ({remaining} more lines)[/]");
        }
    }

    private void AppendErrorSubtree(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return;
        var lines = content.Replace("\r", "").TrimEnd().Split('\n');
        // Error output is capped at a fixed 5 lines, whatever the terminal height.
        var shown = Math.Min(lines.Length, 5);
        for (int i = 0; i < shown; i++)
        {
            var truncated = MarkupMeasure.TruncateByWidth(lines[i], 200);
            _sink.MarkupLine($"  [{ThemeColors.Markup.Error}]{SubtreeGlyph} {MarkupEscape.For(truncated.TrimEnd())}[/]");
        }
        if (lines.Length > shown)
            _sink.MarkupLine($"  [{ThemeColors.Markup.Error}]{SubtreeGlyph} … ({lines.Length - shown} more lines)[/]");
    }
    /// <summary>
    /// Compute how many lines of tool output to show before collapsing.
    /// Cap is a fraction of the terminal height, floored at 8 so tiny terminals
    /// still see something useful.
    /// </summary>
    private int ComputeOutputCap()
    {
        var height = TerminalHeight;
        // Heights under 24 are raised to 24, so the cap is never below 6; the floor of 8 applies
        // on top of that. For example, height 24 gives 8, height 60 gives 15.
        if (height < 24) height = 24;
        var cap = height / 4;
        return cap < 8 ? 8 : cap;
    }

    private sealed record ToolCallState(string Name, string Input, DateTime StartTime);
}
