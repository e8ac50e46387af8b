using System.Threading.Channels;
using CyvaZa.Core.Permissions;
using CyvaZa.Tui.Rendering;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Modal.Primitives;

/// <summary>
/// Blocking modal that picks the persistence scope for a freshly
/// approved permission pattern. Pushed from inside <c>PermissionModal</c>
/// when the user selects an "Always allow ..." row: the outer modal
/// awaits this child, so the user gets a real modal to make the scope
/// choice (session vs .local.json vs global).
///
/// Three choices, ↑/↓ cycles, Enter confirms, Esc keeps the rule
/// session-only. A descriptive subtitle beside each row shows
/// exactly where the rule lands so the user can pick without
/// remembering the directory layout.
/// </summary>
public sealed class ScopePickerModal : ITuiModal<PersistenceScope>
{
    // Each row pairs a scope label with a one-line subtitle so the
    // operator can tell at a glance where the rule lands.
    private static readonly (PersistenceScope Scope, string Label, string Subtitle)[] Scopes =
    {
        (PersistenceScope.Session, "This session only", "discarded when you exit"),
        (PersistenceScope.Project, "This project", "saved to .cyvaza/config.local.json"),
        (PersistenceScope.User, "Everywhere", "saved to ~/.cyvaza/config.json"),
    };

    private readonly string _pattern;

    public ScopePickerModal(string pattern)
    {
        _pattern = pattern;
    }

    public string Title => "Persist allow rule";

    public async Task<PersistenceScope> ShowAsync(IModalContext ctx, CancellationToken ct)
    {
        var sink = ctx.Sink;
        var keys = ctx.Keys;

        // The highlight starts on Session, so pressing Enter at once gives the narrowest scope.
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
                    // Up from Session wraps to Global; the three rows always cycle.
                    selected = selected == 0 ? Scopes.Length - 1 : selected - 1;
                    Render(sink, selected);
                    break;
                case ConsoleKey.DownArrow:
                    selected = (selected + 1) % Scopes.Length;
                    Render(sink, selected);
                    break;
                case ConsoleKey.Enter:
                    sink.ClearEphemeral();
                    return Scopes[selected].Scope;
                case ConsoleKey.Escape:
                case ConsoleKey.C when (key.Modifiers & ConsoleModifiers.Control) != 0:
                    // Esc and Ctrl+C return a valid scope rather than throwing, so the rule is
                    // still stored for the session.
                    sink.ClearEphemeral();
                    // Esc keeps the rule for this session only.
                    return PersistenceScope.Session;
            }
        }

        // Cancellation token tripped without a key event — propagate so
        // PermissionModal's cancellation handler fails closed.
        sink.ClearEphemeral();
        // Only loss of the token or the key channel throws, which the parent turns into a deny.
        throw new OperationCanceledException();
    }

    private void Render(IScrollbackSink sink, int selected)
    {
        var literal = new List<IRenderable>
        {
            new Markup(
                $"[{ThemeColors.Markup.Dim}]Save \"Always allow: {MarkupEscape.For(_pattern)}\" where?[/]"),
            new Markup(""),
        };
        for (var i = 0; i < Scopes.Length; i++)
        {
            var label = MarkupEscape.For(Scopes[i].Label);
            var subtitle = MarkupEscape.For(Scopes[i].Subtitle);
            string row = i == selected
                ? $"[bold {ThemeColors.Markup.Accent}]❯ {label}[/] [{ThemeColors.Markup.Dim}]— {subtitle}[/]"
                : $"[{ThemeColors.Markup.Dim}]  {label} — {subtitle}[/]";
            literal.Add(new Markup(row));
        }

        var panel = ModalChrome.BuildPanel(
            Title,
            ModalChrome.WrapBodyWithHint(literal, "↑↓ select  Enter confirm  Esc keep session-only"));
        sink.WriteEphemeral(panel);
    }
}
