using System.Threading.Channels;
using CyvaZa.Tui.Rendering;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Modal.Primitives;

/// <summary>
/// Concrete ITuiModal for picking one item from a list, generic over
/// the item type so the same primitive serves any pick-from-list
/// command.
///
/// Caller hands in the candidate list plus a formatter that converts
/// each item into a display string; the formatter is invoked once per
/// row per refresh. ↑/↓ wraps cyclically, Enter returns the highlighted
/// item, Esc/Ctrl+C cancels with default(T).
///
/// Body content is wrapped in <see cref="ModalChrome.WrapBodyWithHint"/>
/// inside a bordered panel. Each row is cut to the column cap with
/// MarkupMeasure.TruncateByWidth before being escaped.
/// </summary>
public sealed class PickerModal<T> : ITuiModal<T>
{
    private readonly string _title;
    private readonly IReadOnlyList<T> _items;
    private readonly Func<T, string> _formatter;
    private readonly string _empty_message;
    private readonly int _max_width;
    private readonly string _hint;

    public PickerModal(
        string title,
        IReadOnlyList<T> items,
        Func<T, string> formatter,
        string empty_message = "No items.",
        int max_width = 60,
        string hint = "↑↓ select  Enter confirm  Esc cancel")
    {
        _title = title;
        _items = items;
        _formatter = formatter;
        _empty_message = empty_message;
        _max_width = max_width;
        _hint = hint;
    }

    public string Title => _title;

    public async Task<T> ShowAsync(IModalContext ctx, CancellationToken ct)
    {
        var sink = ctx.Sink;
        var keys = ctx.Keys;

        if (_items.Count == 0)
        {
            // Empty-list path: render the dim empty-state row inside the
            // bordered panel then block on any-key acknowledgement.
            var body = ModalChrome.WrapBodyWithHint(
                new IRenderable[]
                {
                    new Markup($"[{ThemeColors.Markup.Dim}]{MarkupEscape.For(_empty_message)}[/]"),
                },
                hint_text: "Press any key");
            sink.WriteEphemeral(ModalChrome.BuildPanel(_title, body));
            // Cancellation or a closed channel ends the wait as though a key had been pressed.
            try { _ = await keys.ReadAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (ChannelClosedException) { }

            sink.ClearEphemeral();
            // An empty list returns default(T) after any key, so callers cannot tell it apart from
            // a cancel; for reference types this is null.
            return default!;
        }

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
                {
                    // Wraps cyclically; Count is never zero here because the empty case returned
                    // earlier.
                    selected = selected == 0 ? _items.Count - 1 : selected - 1;
                    Render(sink, selected);
                    break;
                }
                case ConsoleKey.DownArrow:
                {
                    // Down from the last row wraps to 0; with 5 items, 4 becomes 0.
                    selected = (selected + 1) % _items.Count;
                    Render(sink, selected);
                    break;
                }
                case ConsoleKey.Enter:
                {
                    sink.ClearEphemeral();
                    return _items[selected];
                }
                case ConsoleKey.Escape:
                {
                    sink.ClearEphemeral();
                    return default!;
                }
                case ConsoleKey.C when (key.Modifiers & ConsoleModifiers.Control) != 0:
                {
                    sink.ClearEphemeral();
                    return default!;
                }
                // Every other key is ignored without a redraw.
                default:
                    break;
            }
        }

        // Cancellation token tripped without a key event — rare edge
        // (the modal-host scope went away mid-show). Treat as cancel
        // so callers see default(T) and unwind cleanly.
        sink.ClearEphemeral();
        return default!;
    }

    private void Render(IScrollbackSink sink, int selected)
    {
        var rows = new List<IRenderable>(_items.Count);
        for (var i = 0; i < _items.Count; i++)
        {
            // Truncate before MarkupEscape so long item strings can't
            // blow the column cap once the markup envelope is applied.
            var text = MarkupMeasure.TruncateByWidth(_formatter(_items[i]), _max_width);
            // Item text goes through MarkupEscape so brackets in it
            // can't recolour rows in the modal.
            var label = MarkupEscape.For(text);
            string markup = i == selected
                ? $"[bold {ThemeColors.Markup.Accent}]❯ {label}[/]"
                : $"[{ThemeColors.Markup.Dim}]  {label}[/]";
            rows.Add(new Markup(markup));
        }

        var body = ModalChrome.WrapBodyWithHint(rows, _hint);
        sink.WriteEphemeral(ModalChrome.BuildPanel(_title, body));
    }
}
