using CyvaZa.Core.Permissions;
using CyvaZa.Tui.Rendering;
using CyvaZa.Voice;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Input;

/// <summary>
/// Renders the single-line status bar at the bottom of the REPL. Left side carries the
/// agent verb + queue indicators; right side carries stable context (cost, model,
/// tokens, session). Idle state shows mode/attachments as the left primary; the spinner
/// substitutes when a turn is in flight.
/// </summary>
public sealed class StatusBar
{
    /// <summary>
    /// Spinner verbs used while the agent is working — first segment of the status bar's
    /// left side. Mixes thinking-style verbs ("Pondering", "Brewing") with operation verbs
    /// ("Executing", "Dumping") so the user sees fresh activity from any tool call.
    /// </summary>
    public static readonly string[] SpinnerVerbs =
    {
        "Thinking", "Probing", "Analyzing", "Going deeper", "Piping",
        "Hooking", "Binding", "Swallowing", "Flushing", "Executing",
        "Dumping", "Squashing", "Pondering", "Brewing", "Cooking",
        "Untangling", "Planning", "Considering", "Almost there",
        "Coming", "Finishing", "Pulling out",
        "Panicking", "Praying", "Winging it", "Regretting", "Hallucinating",
        "Suffering", "Procrastinating",
    };

    public IRenderable Render(StatusBarState state, int terminal_width)
    {
        // Widths below 40 are treated as 40, so on very narrow terminals the line may wrap.
        var budget = Math.Max(terminal_width, 40);
        var left = RenderLeft(state);
        var left_w = MarkupMeasure.VisibleLength(left);
        // The right side is given the width the left leaves, less one column for at least a single
        // space between them.
        var right = RenderRight(state, Math.Max(1, budget - left_w - 1));
        var right_w = MarkupMeasure.VisibleLength(right);

        var fill = budget - left_w - right_w;
        // At least one space always separates the two sides, even if together they overflow.
        if (fill < 1) fill = 1;
        var spaces = new string(' ', fill);
        return new Markup(left + spaces + right);
    }

    private static string RenderLeft(StatusBarState state)
    {
        // An open modal takes over the left side, ahead of voice and agent activity.
        if (state.ModalTitle is not null)
            return $"[bold {ThemeColors.Markup.Accent}]●[/] [bold]{Escape(state.ModalTitle)}[/]";

        // Voice activity preempts the spinner/mode display — when recording,
        // dictating, or speaking back, the user's attention is on audio, not on
        // the LLM or the prompt mode.
        if (state.VoiceActivity != VoiceActivity.Idle)
        {
            var voice_segment = state.VoiceActivity switch
            {
                VoiceActivity.Recording    => $"[bold red]Recording…[/] [{ThemeColors.Markup.Dim}]Ctrl+Y stop · Esc cancel[/]",
                VoiceActivity.Transcribing => $"[bold {ThemeColors.Markup.Accent}]Transcribing…[/]",
                VoiceActivity.Normalizing  => $"[bold {ThemeColors.Markup.Accent}]Normalizing…[/]",
                VoiceActivity.Synthesizing => "[bold cyan]Synthesizing…[/]",
                VoiceActivity.Speaking     => $"[bold cyan]Speaking…[/] [{ThemeColors.Markup.Dim}]Esc to stop[/]",
                _ => "",
            };
            // A voice state with no mapped text falls through to the normal display.
            if (voice_segment.Length > 0) return voice_segment;
        }

        if (state.AgentIsRunning)
        {
            var elapsed = (DateTime.UtcNow - state.RunningStartedAt).TotalSeconds;
            // The verb changes every 3 seconds and wraps through the list; at 7.5 s the index is
            // 2.
            var verb_idx = (int)(elapsed / 3.0) % SpinnerVerbs.Length;
            var verb = SpinnerVerbs[verb_idx];
            var queued = state.QueuedCount > 0 ? $" [{ThemeColors.Markup.Dim}]· {state.QueuedCount} queued[/]" : "";
            var attached_during = state.PendingAttachments > 0
                ? $" [{ThemeColors.Markup.Dim}]· 📎 {state.PendingAttachments}[/]" : "";
            return $"[bold {ThemeColors.Markup.Accent}]✻ {verb}…[/] [{ThemeColors.Markup.Dim}]({elapsed:F1}s)[/]{queued}{attached_during}";
        }

        var attached = state.PendingAttachments > 0
            ? $" [{ThemeColors.Markup.Dim}]· 📎 {state.PendingAttachments} image{(state.PendingAttachments == 1 ? "" : "s")}[/]" : "";

        if (state.Mode == PermissionMode.Plan)
            return $"[bold {ThemeColors.Markup.ToolSuccess}]⏸ plan mode on[/]" + attached;

        return $"[bold {ThemeColors.Markup.Accent}]{Escape(FormatMode(state.Mode))}[/]" + attached;
    }

    /// <summary>
    /// Right side is a priority-ordered segment list — cost, model, tokens, session id.
    ///
    /// Truncation policy is layered:
    ///   1. Walk segments in priority order (cost &gt; model &gt; tokens &gt; session) and keep
    ///      those that fit the budget; the highest-priority segment is always kept.
    ///   2. If the kept segments still overflow, the model segment is truncated to fit.
    /// </summary>
    private static string RenderRight(StatusBarState state, int budget)
    {
        var model = string.IsNullOrEmpty(state.Model) ? "(no model)" : state.Model;
        // Strip the provider prefix on narrow terminals, or when the prefix is long.
        if (model.Contains('/'))
        {
            var slash = model.IndexOf('/');
            var stripped = model[(slash + 1)..];
            // The provider prefix is dropped when the budget is under 100 or the prefix plus slash
            // is longer than 8 characters, so "provider/model" keeps its prefix only on wide bars.
            if (budget < 100 || stripped.Length < model.Length - 8)
                model = stripped;
        }

        // Each segment is rendered with its markup and visible width; we measure ahead so we can
        // do fits/doesn't-fit decisions without re-rendering.
        var segments = new List<StatusSegment>();
        segments.Add(new StatusSegment(3, $"[bold]{Escape(state.CostText)}[/]", MarkupMeasure.VisibleLength(state.CostText)));
        segments.Add(new StatusSegment(2, $"[{ThemeColors.Markup.Dim}]{Escape(model)}[/]", MarkupMeasure.VisibleLength(model)));
        if (state.TokenText is not null)
            segments.Add(new StatusSegment(1, $"[{ThemeColors.Markup.Dim}]{Escape(state.TokenText)}[/]", MarkupMeasure.VisibleLength(state.TokenText)));
        if (state.SessionShortId is not null)
            segments.Add(new StatusSegment(0, $"[{ThemeColors.Markup.Dim}]{Escape(state.SessionShortId)}[/]", MarkupMeasure.VisibleLength(state.SessionShortId)));

        // Sort by priority descending so we drop low-priority first.
        segments.Sort((a, b) => b.Priority.CompareTo(a.Priority));

        // Walk segments in priority order (cost highest first), fit as many as
        // fit within the budget. Segments that don't fit are dropped entirely.
        var chosen = new List<StatusSegment>();
        var used = 0;
        foreach (var s in segments)
        {
            // Each segment after the first costs 3 extra columns for the " · " separator.
            var needed = s.VisibleWidth + (chosen.Count == 0 ? 0 : 3);
            // The first segment is always kept even if it alone overflows the budget; later ones
            // are skipped rather than stopping the walk, so a smaller lower-priority segment can
            // still fit.
            if (used + needed > budget && chosen.Count > 0) continue;
            chosen.Add(s);
            used += needed;
        }

        // The guard above always keeps the first segment, so this branch cannot run.
        if (chosen.Count == 0)
        {
            var cost_only = MarkupMeasure.TruncateByWidth(state.CostText, Math.Max(1, budget));
            return $"[bold]{Escape(cost_only)}[/]";
        }

        // Truncate the model segment if the chosen segments still overflow.
        for (var i = 0; i < chosen.Count; i++)
        {
            var seg = chosen[i];
            // Only the model is shortened; if cost alone overflows, the result is still wider than
            // the budget.
            if (seg.Priority == 2 && used > budget)
            {
                var over = used - budget;
                var new_width = Math.Max(1, seg.VisibleWidth - over);
                var trimmed = MarkupMeasure.TruncateByWidth(model, new_width);
                chosen[i] = seg with { Markup = $"[{ThemeColors.Markup.Dim}]{Escape(trimmed)}[/]", VisibleWidth = MarkupMeasure.VisibleLength(trimmed) };
                // Assumes the trimmed text is exactly new_width wide; if it is narrower, used is
                // left too high, which has no effect since it is not read again.
                used -= over;
            }
        }

        // Re-order by priority (cost first, then model, tokens, session) for display.
        chosen.Sort((a, b) => b.Priority.CompareTo(a.Priority));
        return string.Join("[#64748b] · [/]", chosen.ConvertAll(s => s.Markup));
    }

    /// <summary>
    /// Renderable status segment with priority and visible width. Priority distinguishes
    /// cost (3, highest) from model (2), tokens (1) and session (0, lowest).
    /// </summary>
    private readonly record struct StatusSegment(int Priority, string Markup, int VisibleWidth);

    private static string FormatMode(PermissionMode mode) => mode switch
    {
        PermissionMode.Default => "[Default]",
        PermissionMode.AcceptEdits => "[AcceptEdits]",
        PermissionMode.Plan => "[Plan]",
        PermissionMode.Auto => "[Auto]",
        _ => $"[{mode}]",
    };

    private static string Escape(string s) => s.Replace("[", "[[").Replace("]", "]]");
}
