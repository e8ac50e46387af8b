using CyvaZa.Tui.Input;
using CyvaZa.Tui.Rendering;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Layout;

/// <summary>
/// Assembles the persistent input-area layout bundle for the TUI.
/// </summary>
public static class TuiLayout
{
    /// <summary>
    /// Builds the fixed (non-scrollback) bottom-chrome bundle: two blank
    /// filler rows, the optional popup, a session-id footer rule, the
    /// editor body, a divider rule and the padded status bar. The rules
    /// take the voice highlight colour while voice input is active.
    /// </summary>
    public static IRenderable BuildInputLayout(
        IRenderable editor_body,
        IRenderable? popup,
        StatusBarState status_state,
        StatusBar status_bar,
        string session_short_id,
        bool is_voice_active,
        int width)
    {
        // The status bar is padded to the full width so a shorter render does not leave stale
        // cells behind.
        IRenderable statusBar = new PaddedRenderable(status_bar.Render(status_state, width), width);
        // While voice input is active, both the footer rule and the divider take the voice colour.
        var ruleColor = is_voice_active
            ? ThemeColors.VoiceHighlight
            : ThemeColors.Rule;
        var sessionRuleStyle = new Spectre.Console.Style(
            foreground: ruleColor,
            background: null,
            decoration: null);
        // The session-id footer is a Rule with the id as a centered caption.
        var sessionFooter = new Rule($"[{ThemeColors.Markup.Dim}]{MarkupEscape.For(session_short_id)}[/]")
        {
            Style = sessionRuleStyle,
            Justification = Spectre.Console.Justify.Center,
        };
        // The divider reuses the footer style so the two rules always change colour together.
        var statusBarDivider = new Rule
        {
            Style = sessionRuleStyle,
        };

        // Two blank filler rows separate the last committed transcript
        // line from the bottom chrome cluster.
        var fillerWidth = Math.Max(1, width);
        string fillerLineText = new string(' ', fillerWidth);
        IRenderable firstFillerLine = new Markup(fillerLineText);
        // The second filler shares the same text, so both rows always have the same width.
        IRenderable secondFillerLine = new Markup(fillerLineText);

        // Without a popup the stack is the same, except that nothing sits between the fillers and
        // the footer.
        if (popup is not null)
        {
            // The popup sits between the filler rows and the session footer.
            return new Rows(
                firstFillerLine,
                secondFillerLine,
                popup,
                sessionFooter,
                editor_body,
                statusBarDivider,
                statusBar);
        }

        return new Rows(
            firstFillerLine,
            secondFillerLine,
            sessionFooter,
            editor_body,
            statusBarDivider,
            statusBar);
    }
}
