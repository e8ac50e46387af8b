/*
 * Asks the user to allow or deny a tool call with a keyboard-driven list and returns the answer as
 * a PermissionChoice. ShowAsync draws the option panel, reads keys from the context's channel and
 * redraws after each arrow key. Enter on an "Always allow" entry hands off to PromptForScopeAsync,
 * which uses the same sink and key channel for a second list of persistence scopes. Each exit path
 * clears the ephemeral panel before printing a one-line outcome to the scrollback. Cancellation or
 * a closed key channel ends the loop and counts as a deny.
 */
using System.Threading.Channels;
using CyvaZa.Core.Permissions;
using CyvaZa.Tui.Modal;
using CyvaZa.Tui.Rendering;
using Spectre.Console;
using Spectre.Console.Rendering;
using CyvaZa.Tui;

namespace CyvaZa.Tui.Input;

/// <summary>
/// Up/Down picker for permission prompts. Renders into the transient region
/// via the modal context's sink, reads keys from the TUI renderer's channel.
/// </summary>
public sealed class PermissionPrompt : ITuiModal<PermissionChoice>
{
    public string Title => "Permission required";

    private readonly string _tool_name;
    private readonly string _display;
    private readonly string[] _patterns;

    public PermissionPrompt(string tool_name, string display, string[] patterns)
    {
        _tool_name = tool_name;
        _display = display;
        // An empty pattern list is replaced by two default options, so the modulo on Length below
        // never divides by zero and index 0 still means a one-time allow.
        _patterns = patterns.Length == 0 ? ["Allow this once", "Deny"] : patterns;
    }

    public async Task<PermissionChoice> ShowAsync(IModalContext ctx, CancellationToken ct)
    {
        IScrollbackSink sink = ctx.Sink;
        ChannelReader<ConsoleKeyInfo> keys = ctx.Keys;

        // The highlight starts on the first option, which is the one-time allow.
        int selected = 0;
        RenderPanel(sink, _tool_name, _display, _patterns, selected);

        while (!ct.IsCancellationRequested)
        {
            ConsoleKeyInfo key;
            try { key = await keys.ReadAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ChannelClosedException) { break; }

            if (key.Key == ConsoleKey.UpArrow)
            {
                // Up wraps from the top to the bottom: with three options, index 0 becomes 2.
                selected = selected == 0 ? _patterns.Length - 1 : selected - 1;
                RenderPanel(sink, _tool_name, _display, _patterns, selected);
                continue;
            }
            if (key.Key == ConsoleKey.DownArrow)
            {
                // Down wraps from the bottom to the top: with three options, (2 + 1) % 3 gives 0.
                selected = (selected + 1) % _patterns.Length;
                RenderPanel(sink, _tool_name, _display, _patterns, selected);
                continue;
            }
            if (key.Key == ConsoleKey.Escape)
            {
                sink.ClearEphemeral();
                PrintOutcome(sink, "Denied", ThemeColors.Markup.Error);
                // Escape denies this request only; no pattern is stored and the scope is Session.
                return new PermissionChoice(PermissionAction.Deny, null, PersistenceScope.Session);
            }
            if (key.Key == ConsoleKey.Enter)
            {
                string selectedOption = _patterns[selected];
                // Index 0 is always treated as a one-time allow, whatever its text says.
                if (selected == 0)
                {
                    sink.ClearEphemeral();
                    PrintOutcome(sink, selectedOption, ThemeColors.Markup.ToolSuccess);
                    return new PermissionChoice(PermissionAction.Allow, null, PersistenceScope.Session);
                }
                // Any other option whose text starts with "Deny", in any letter case, denies the
                // request.
                if (selectedOption.StartsWith("Deny", StringComparison.OrdinalIgnoreCase))
                {
                    sink.ClearEphemeral();
                    PrintOutcome(sink, "Denied", ThemeColors.Markup.Error);
                    return new PermissionChoice(PermissionAction.Deny, null, PersistenceScope.Session);
                }

                // Every remaining option is read as an always-allow rule, with its prefix removed
                // regardless of case. For example, "Always allow: git status" becomes "git
                // status". Text without the prefix is used as it is.
                string pattern = selectedOption.Replace("Always allow: ", "", StringComparison.OrdinalIgnoreCase);
                sink.ClearEphemeral();
                // If the scope prompt is escaped or cancelled, it returns Session. The result is
                // still AllowWithPattern, kept for this session only.
                PersistenceScope scope = await PromptForScopeAsync(sink, pattern, keys, ct).ConfigureAwait(false);
                PrintOutcome(sink, $"Always allow ({DescribeScope(scope)}): {pattern}", ThemeColors.Markup.ToolSuccess);
                return new PermissionChoice(PermissionAction.AllowWithPattern, pattern, scope);
            }
        }

        // Reached only when the token is cancelled or the key channel is closed; either case is
        // reported as a deny.
        sink.ClearEphemeral();
        PrintOutcome(sink, "Cancelled by user", ThemeColors.Markup.Error);
        return new PermissionChoice(PermissionAction.Deny, null, PersistenceScope.Session);
    }

    /// <summary>
    /// Runs a second picker over three fixed scopes and returns the chosen one. Session is listed
    /// first, so it is the default highlight and also the fallback on Escape, cancellation or a
    /// closed channel.
    /// </summary>
    private static async Task<PersistenceScope> PromptForScopeAsync(
        IScrollbackSink sink,
        string pattern,
        ChannelReader<ConsoleKeyInfo> keys,
        CancellationToken cancellation_token)
    {
        (PersistenceScope scope, string label, string blurb)[] scopes =
        [
            (PersistenceScope.Session, "This session only", "discarded when you exit"),
            (PersistenceScope.ProjectLocal, "This project", "saved to .cyvaza/config.local.json"),
            (PersistenceScope.Global, "Everywhere", "saved to ~/.cyvaza/config.json"),
        ];

        int selected = 0;
        RenderScopePanel(sink, pattern, scopes, selected);

        while (!cancellation_token.IsCancellationRequested)
        {
            ConsoleKeyInfo key;
            try { key = await keys.ReadAsync(cancellation_token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ChannelClosedException) { break; }

            if (key.Key == ConsoleKey.UpArrow)
            {
                selected = selected == 0 ? scopes.Length - 1 : selected - 1;
                RenderScopePanel(sink, pattern, scopes, selected);
                continue;
            }
            if (key.Key == ConsoleKey.DownArrow)
            {
                selected = (selected + 1) % scopes.Length;
                RenderScopePanel(sink, pattern, scopes, selected);
                continue;
            }
            if (key.Key == ConsoleKey.Escape)
            {
                sink.ClearEphemeral();
                // Escape keeps the rule session-only, as the footer hint says.
                return PersistenceScope.Session;
            }
            if (key.Key == ConsoleKey.Enter)
            {
                sink.ClearEphemeral();
                // Enter clears the panel and returns the scope of the highlighted row; its label
                // and blurb are used only for display.
                return scopes[selected].scope;
            }
        }

        sink.ClearEphemeral();
        return PersistenceScope.Session;
    }

    private static void RenderPanel(IScrollbackSink sink, string tool_name, string display, string[] patterns, int selected)
    {
        // The header text is written out here and does not read the Title property.
        Panel panel = new(BuildBody(tool_name, display, patterns, selected))
        {
            Border = BoxBorder.Rounded,
            BorderStyle = new Style(ThemeColors.Accent),
            Header = new PanelHeader($" [bold {ThemeColors.Markup.Accent}]Permission required[/] "),
            Padding = new Padding(1, 0, 1, 0),
        };
        sink.WriteEphemeral(panel);
    }

    private static void RenderScopePanel(
        IScrollbackSink sink,
        string pattern,
        (PersistenceScope scope, string label, string blurb)[] scopes,
        int selected)
    {
        List<IRenderable> rows = [];
        // Tool names, patterns, labels and blurbs all go through MarkupEscape.For before they are
        // placed inside markup tags.
        rows.Add(new Markup($"[{ThemeColors.Markup.Dim}]Save \"Always allow: {Rendering.MarkupEscape.For(pattern)}\" where?[/]"));
        rows.Add(new Markup(""));
        for (int i = 0; i < scopes.Length; i++)
        {
            (PersistenceScope _, string label, string blurb) = scopes[i];
            // The selected row is bold in the accent color with a ❯ marker. Other rows are dim and
            // indented by two spaces so their labels line up with the marked one.
            string text = i == selected
                ? $"[bold {ThemeColors.Markup.Accent}]❯ {Rendering.MarkupEscape.For(label)}[/] [{ThemeColors.Markup.Dim}]— {Rendering.MarkupEscape.For(blurb)}[/]"
                : $"[{ThemeColors.Markup.Dim}]  {Rendering.MarkupEscape.For(label)} — {Rendering.MarkupEscape.For(blurb)}[/]";
            rows.Add(new Markup(text));
        }
        rows.Add(new Markup(""));
        rows.Add(new Markup($"[{ThemeColors.Markup.Dim}]↑↓ select  Enter confirm  Esc keep session-only[/]"));

        Panel panel = new(new Rows(rows))
        {
            Border = BoxBorder.Rounded,
            BorderStyle = new Style(ThemeColors.Accent),
            Header = new PanelHeader($" [bold {ThemeColors.Markup.Accent}]Persist allow rule[/] "),
            Padding = new Padding(1, 0, 1, 0),
        };
        sink.WriteEphemeral(panel);
    }

    private static IRenderable BuildBody(string tool_name, string display, string[] patterns, int selected)
    {
        List<IRenderable> rows = [];
        // The first line shows the tool name dimmed, followed by its display text, above the
        // option list.
        rows.Add(new Markup($"[{ThemeColors.Markup.Dim}]{Rendering.MarkupEscape.For(tool_name)}[/]: {Rendering.MarkupEscape.For(display)}"));
        rows.Add(new Markup(""));
        for (int i = 0; i < patterns.Length; i++)
        {
            // Rows are highlighted the same way as in the scope panel, so both pickers look alike.
            string text = i == selected
                ? $"[bold {ThemeColors.Markup.Accent}]❯ {Rendering.MarkupEscape.For(patterns[i])}[/]"
                : $"[{ThemeColors.Markup.Dim}]  {Rendering.MarkupEscape.For(patterns[i])}[/]";
            rows.Add(new Markup(text));
        }
        rows.Add(new Markup(""));
        rows.Add(new Markup($"[{ThemeColors.Markup.Dim}]↑↓ select  Enter confirm  Esc deny[/]"));
        return new Rows(rows);
    }

    /// <summary>
    /// Session, and any value not listed here, is described as "this session".
    /// </summary>
    private static string DescribeScope(PersistenceScope scope) => scope switch
    {
        PersistenceScope.ProjectLocal => "this project",
        PersistenceScope.Global => "everywhere",
        _ => "this session",
    };

    /// <summary>
    /// Writes a blank line, then the outcome after an arrow in the given color, to the regular
    /// scrollback rather than the ephemeral region.
    /// </summary>
    private static void PrintOutcome(IScrollbackSink sink, string outcome, string color)
    {
        sink.WriteLine();
        sink.MarkupLine($"[{color}]→ {Rendering.MarkupEscape.For(outcome)}[/]");
    }
}
