using System.Threading.Channels;
using CyvaZa.Core.Permissions;
using CyvaZa.Tui.Rendering;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Modal.Primitives;

/// <summary>
/// Concrete ITuiModal<PermissionChoice> that asks the operator whether a
/// tool call may run. Renders the compact "tool: target" + pattern
/// list inside a small panel; ↑/↓ moves, Enter confirms, Esc/Ctrl+C
/// denies. When the user picks an "Always allow ..." row, a
/// ScopePickerModal opens inline (pushed onto the same ModalStack)
/// so scope selection still flows through the modal abstraction.
///
/// Operator-supplied strings (tool names, patterns) flow through
/// MarkupEscape.For so brackets in them can't be read as markup.
/// The "Always allow" path returns a PermissionChoice carrying both the
/// pattern and the picked scope. A cancelled scope picker maps to a
/// fail-closed deny.
/// </summary>
public sealed class PermissionModal : ITuiModal<PermissionChoice>
{
    private readonly string _tool_name;
    private readonly string _display;
    private readonly string[] _patterns;

    public PermissionModal(string tool_name, string display, string[] patterns)
    {
        _tool_name = tool_name;
        _display = display;
        // An empty pattern list falls back to a two-row default so the modal always has a row to
        // highlight and the modulo arithmetic below never divides by zero.
        _patterns = patterns.Length == 0
            ? new[] { "Allow this once", "Deny" }
            : patterns;
    }

    public string Title => "Permission required";

    public async Task<PermissionChoice> ShowAsync(IModalContext ctx, CancellationToken ct)
    {
        var sink = ctx.Sink;
        var keys = ctx.Keys;

        int selected = 0;
        Render(sink, selected);

        while (!ct.IsCancellationRequested)
        {
            ConsoleKeyInfo key;
            try
            {
                key = await keys.ReadAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ChannelClosedException) { break; }

            switch (key.Key)
            {
                case ConsoleKey.UpArrow:
                    // Up from the top row wraps to the last row; with three rows, 0 becomes 2.
                    selected = selected == 0 ? _patterns.Length - 1 : selected - 1;
                    Render(sink, selected);
                    break;
                case ConsoleKey.DownArrow:
                    selected = (selected + 1) % _patterns.Length;
                    Render(sink, selected);
                    break;
                case ConsoleKey.Enter:
                {
                    var pattern = _patterns[selected];
                    // Index 0 always resolves to a one-time allow, whatever its text says, so
                    // callers must put the one-time option first.
                    if (selected == 0)
                    {
                        // First pattern is "Allow this once".
                        sink.ClearEphemeral();
                        PrintOutcome(sink, pattern, ThemeColors.Markup.ToolSuccess);
                        return new PermissionChoice(PermissionAction.AllowOnce);
                    }

                    // The prefix match is case-insensitive, so any row beginning with "Deny"
                    // denies, including custom wording after the word.
                    if (pattern.StartsWith("Deny", StringComparison.OrdinalIgnoreCase))
                    {
                        sink.ClearEphemeral();
                        PrintOutcome(sink, "Denied", ThemeColors.Markup.Error);
                        return new PermissionChoice(PermissionAction.Deny);
                    }

                    // Any row that is neither index 0, a deny nor an "Always allow: " rule is
                    // denied rather than guessed at, so unexpected text never grants access.
                    if (!pattern.StartsWith("Always allow: ", StringComparison.OrdinalIgnoreCase))
                    {
                        sink.ClearEphemeral();
                        PrintOutcome(sink, $"Unknown option \"{pattern}\" — denied.", ThemeColors.Markup.Error);
                        return new PermissionChoice(PermissionAction.Deny);
                    }

                    // The rule is the text after the 14-character prefix; for "Always allow: git
                    // status" it is "git status".
                    var rule = pattern.Substring("Always allow: ".Length);
                    // The permission panel is cleared before the child modal is pushed so the two
                    // panels never share the ephemeral surface.
                    sink.ClearEphemeral();

                    // Pick the persistence scope via a child modal pushed
                    // onto the same stack.
                    var scope_modal = new ScopePickerModal(rule);
                    PersistenceScope scope;
                    try
                    {
                        // Only cancellation ends up here, because the scope picker maps Esc and
                        // Ctrl+C to Session rather than throwing.
                        scope = await ctx.PushAsync(scope_modal, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Scope picker cancelled — fail closed with a deny.
                        PrintOutcome(sink, "Cancelled by user", ThemeColors.Markup.Error);
                        return new PermissionChoice(PermissionAction.Deny);
                    }

                    PrintOutcome(
                        sink,
                        $"Always allow ({DescribeScope(scope)}): {rule}",
                        ThemeColors.Markup.ToolSuccess);
                    // Persist carries both the rule and the chosen scope; the other outcomes carry
                    // only the action.
                    return new PermissionChoice(PermissionAction.AlwaysAllow, rule, scope);
                }
                case ConsoleKey.Escape:
                // Ctrl+C is matched through the modifier mask, so a plain "c" falls through and is
                // ignored.
                case ConsoleKey.C when (key.Modifiers & ConsoleModifiers.Control) != 0:
                    sink.ClearEphemeral();
                    PrintOutcome(sink, "Denied", ThemeColors.Markup.Error);
                    return new PermissionChoice(PermissionAction.Deny);
            }
        }

        // Cancellation (e.g. the modal-host scope was disposed mid-prompt):
        // fail-closed deny.
        sink.ClearEphemeral();
        // Reached when the token fires or the key channel closes, so ending the input stream also
        // denies.
        PrintOutcome(sink, "Cancelled by user", ThemeColors.Markup.Error);
        return new PermissionChoice(PermissionAction.Deny);
    }

    private void Render(IScrollbackSink sink, int selected)
    {
        var rows = new List<IRenderable>
        {
            // Operator-supplied segments are escaped so their brackets
            // stay inert.
            new Markup(
                $"[{ThemeColors.Markup.Dim}]{MarkupEscape.For(_tool_name)}[/]: {MarkupEscape.For(_display)}"),
            new Markup(""),
        };
        for (var i = 0; i < _patterns.Length; i++)
        {
            var label = MarkupEscape.For(_patterns[i]);
            string row = i == selected
                ? $"[bold {ThemeColors.Markup.Accent}]❯ {label}[/]"
                : $"[{ThemeColors.Markup.Dim}]  {label}[/]";
            rows.Add(new Markup(row));
        }
        var body = ModalChrome.WrapBodyWithHint(rows, "↑↓ select  Enter confirm  Esc deny");
        sink.WriteEphemeral(ModalChrome.BuildPanel(Title, body));
    }

    /// <summary>
    /// Any scope other than Project or User, including Session, is described as "this session".
    /// </summary>
    private static string DescribeScope(PersistenceScope scope) => scope switch
    {
        PersistenceScope.Project => "this project",
        PersistenceScope.User => "everywhere",
        _ => "this session",
    };

    private static void PrintOutcome(IScrollbackSink sink, string outcome, string color)
    {
        sink.WriteLine();
        // Outcome lines go to the permanent scrollback rather than the ephemeral surface, so the
        // decision stays visible after the panel clears.
        sink.MarkupLine($"[{color}]→ {MarkupEscape.For(outcome)}[/]");
    }
}
