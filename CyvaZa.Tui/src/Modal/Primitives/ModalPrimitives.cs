using System.Threading.Channels;
using Spectre.Console;
using Spectre.Console.Rendering;
using CyvaZa.Tui.Rendering;

namespace CyvaZa.Tui.Modal.Primitives;

/// <summary>
///     Two-option Yes/No modal. Default highlight (<paramref name="default_selection_is_confirm"/>)
///     controls which button is pre-selected on open; conventionally pre-select cancel for
///     destructive confirms (Delete, Overwrite, Discard) and confirm for benign confirms.
///     Keys: ←↑ select confirm, →↓/Tab select cancel, Y/N direct pick, Enter activate selection,
///     Esc/ctrl+c cancel (<paramref name="default_on_cancel"/> controls the cancel response).
/// </summary>
public sealed class ConfirmModal(
    string title,
    string question,
    string confirm_label = "Yes",
    string cancel_label = "No",
    bool default_on_cancel = false,
    bool default_selection_is_confirm = false) : ITuiModal<bool>
{
    private readonly string _title = title;
    private readonly string _question = question;
    private readonly string _confirm_label = confirm_label;
    private readonly string _cancel_label = cancel_label;
    private readonly bool _default_on_cancel = default_on_cancel;
    private readonly bool _default_selection_is_confirm = default_selection_is_confirm;

    public string Title => _title;

    public async Task<bool> ShowAsync(IModalContext ctx, CancellationToken ct)
    {
        var sink = ctx.Sink;
        ChannelReader<ConsoleKeyInfo> keys = ctx.Keys;

        // Index 0 is the confirm button and index 1 is the cancel button. Enter returns true only
        // when index 0 is selected.
        int selected = _default_selection_is_confirm ? 0 : 1;
        Render(sink, selected);

        while (!ct.IsCancellationRequested)
        {
            ConsoleKeyInfo key;
            try
            {
                // Cancellation and a completed channel both leave the loop and fall to the
                // default-on-cancel return below. Neither one throws to the caller.
                key = await keys.ReadAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ChannelClosedException)
            {
                break;
            }

            switch (key.Key)
            {
                case ConsoleKey.LeftArrow:
                case ConsoleKey.UpArrow:
                    selected = 0;
                    Render(sink, selected);
                    break;
                case ConsoleKey.RightArrow:
                case ConsoleKey.DownArrow:
                case ConsoleKey.Tab:
                    selected = 1;
                    Render(sink, selected);
                    break;
                case ConsoleKey.Y:
                    sink.ClearEphemeral();
                    return true;
                case ConsoleKey.N:
                    sink.ClearEphemeral();
                    return false;
                case ConsoleKey.Escape:
                    sink.ClearEphemeral();
                    return _default_on_cancel;
                // Ctrl+C is treated like Esc. A plain C is not matched, so it does nothing.
                case ConsoleKey.C when (key.Modifiers & ConsoleModifiers.Control) != 0:
                    sink.ClearEphemeral();
                    return _default_on_cancel;
                case ConsoleKey.Enter:
                    // Each exit clears the band itself. The coordinator clears it again on
                    // teardown, so the second clear must be harmless.
                    sink.ClearEphemeral();
                    return selected == 0;
            }
        }

        // This is reached on cancellation or channel close. The result is the same value as Esc.
        sink.ClearEphemeral();
        return _default_on_cancel;
    }

    private void Render(IScrollbackSink sink, int selected)
    {
        IRenderable[] options =
        [
            FormatOption(_confirm_label, selected == 0),
            FormatOption(_cancel_label, selected == 1)
        ];

        IRenderable[] content =
        [
            new Markup(MarkupEscape.For(_question)),
            new Markup(""),
            new Columns(options)
            {
                Padding = new Padding(2, 0),
                Expand = false
            }
        ];
        var body = ModalChrome.WrapBodyWithHint(content, "←→ select  Enter confirm  Y/N shortcut  Esc cancel");
        var panel = ModalChrome.BuildPanel(_title, body);
        sink.WriteEphemeral(panel);
    }

    private static IRenderable FormatOption(string label, bool is_sel)
    {
        if (!is_sel) return new Markup($"[{ThemeColors.Markup.Dim}]  {MarkupEscape.For(label)}[/]");
        return new Markup($"[bold {ThemeColors.Markup.Accent}]❯ {MarkupEscape.For(label)}[/]");
    }
}

/// <summary>
///     A single row in a <see cref="FormModal{T}" />. The host owns the row's drilling flow:
///     <see cref="EditAsync" /> receives the modal context and returns the new
///     <see cref="DisplayValue" /> to display, or null when the user cancelled.
/// </summary>
public sealed record FormField(
    string Label,
    string DisplayValue,
    Func<IModalContext, CancellationToken, Task<string?>> EditAsync);

/// <summary>
///     Vertical list editor. Up/Down select a row, Enter calls
///     the row's <see cref="FormField.EditAsync" /> (expected to push a child modal via
///     <see cref="IModalContext.PushAsync{TResult}" />) and refresh its display value, Esc
///     closes the modal returning the current state.
/// </summary>
public sealed class FormModal<T>(
    string title,
    List<FormField> fields,
    Func<T> build_result,
    int max_width = 60) : ITuiModal<T>
{
    private readonly string _title = title;
    private readonly List<FormField> _fields = fields;
    private readonly Func<T> _build_result = build_result;
    private readonly int _max_width = max_width;

    public string Title => _title;

    public async Task<T> ShowAsync(IModalContext ctx, CancellationToken ct)
    {
        var sink = ctx.Sink;
        ChannelReader<ConsoleKeyInfo> keys = ctx.Keys;

        // With no rows there is nothing to select, and Render would throw on Max over an empty
        // list. The current result is returned straight away.
        if (_fields.Count == 0)
        {
            sink.ClearEphemeral();
            return _build_result();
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
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ChannelClosedException)
            {
                break;
            }

            switch (key.Key)
            {
                case ConsoleKey.UpArrow:
                    // Up from the first row wraps to the last. Down wraps with a modulo, so with 3
                    // rows it goes 2 → 0.
                    selected = (selected == 0) ? _fields.Count - 1 : selected - 1;
                    Render(sink, selected);
                    break;
                case ConsoleKey.DownArrow:
                    selected = (selected + 1) % _fields.Count;
                    Render(sink, selected);
                    break;
                case ConsoleKey.Enter:
                {
                    FormField field = _fields[selected];
                    // The edit runs while this form's keys are routed to any child it pushes. The
                    // form reads keys again only after the edit returns.
                    string? new_value = await field.EditAsync(ctx, ct).ConfigureAwait(false);
                    if (new_value is not null)
                        _fields[selected] = field with { DisplayValue = new_value };
                    // The form is redrawn even after a cancel, because a child modal's teardown
                    // clears the shared ephemeral band.
                    Render(sink, selected);
                    break;
                }
                // Esc and Ctrl+C do not discard edits. Both return whatever _build_result produces
                // from the current state.
                case ConsoleKey.Escape:
                    sink.ClearEphemeral();
                    return _build_result();
                case ConsoleKey.C when (key.Modifiers & ConsoleModifiers.Control) != 0:
                    sink.ClearEphemeral();
                    return _build_result();
            }
        }

        sink.ClearEphemeral();
        return _build_result();
    }

    private void Render(IScrollbackSink sink, int selected)
    {
        // Labels are padded to the longest one so the values line up in a column.
        int label_pad_to = _fields.Max(f => f.Label.Length);
        var rows = new List<IRenderable>(_fields.Count);
        for (int i = 0; i < _fields.Count; i++)
        {
            FormField f = _fields[i];
            bool is_sel = i == selected;
            string padded_label = f.Label.PadRight(label_pad_to);
            // The 6 covers the two-character marker, the two-space gap, and the panel padding on
            // either side. For example, with width 60 and a longest label of 10, values are cut at
            // 44 columns. A long label can make this zero or negative.
            string truncated_value = MarkupMeasure.TruncateByWidth(f.DisplayValue, _max_width - label_pad_to - 6);
            string text = is_sel
                ? $"[bold {ThemeColors.Markup.Accent}]❯ {MarkupEscape.For(padded_label)}[/]  [{ThemeColors.Markup.Text}]{MarkupEscape.For(truncated_value)}[/]"
                : $"[{ThemeColors.Markup.Dim}]  {MarkupEscape.For(padded_label)}[/]  [{ThemeColors.Markup.Dim}]{MarkupEscape.For(truncated_value)}[/]";
            rows.Add(new Markup(text));
        }

        var body = ModalChrome.WrapBodyWithHint(rows, "↑↓ select  Enter edit  Esc done");
        var panel = ModalChrome.BuildPanel(_title, body);
        sink.WriteEphemeral(panel);
    }
}

/// <summary>
///     Read-only scrollback modal: shows a message + "press any key" hint, returns
///     <see cref="Modal.Primitives.Unit.Value" /> on any keystroke.
/// </summary>
public sealed class MessageModal(
    string title,
    string message,
    string hint = "Press any key to dismiss") : ITuiModal<Unit>
{
    private readonly string _title = title;
    private readonly string _message = message;
    private readonly string _hint = hint;

    public string Title => _title;

    public async Task<Unit> ShowAsync(IModalContext ctx, CancellationToken ct)
    {
        var body = ModalChrome.WrapBodyWithHint([new Markup(MarkupEscape.For(_message))], _hint);
        var panel = ModalChrome.BuildPanel(_title, body);
        ctx.Sink.WriteEphemeral(panel);

        try
        {
            // Any key dismisses the modal, including Esc. Cancellation or a closed channel
            // dismisses it the same way.
            await ctx.Keys.ReadAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* fall through */ }
        catch (ChannelClosedException) { /* fall through */ }

        ctx.Sink.ClearEphemeral();
        return Unit.Value;
    }
}

/// <summary>
///     Sentinel type used as <see cref="ITuiModal{TResult}" /> result for modals with no
///     meaningful return (e.g. <see cref="Modal.Primitives.MessageModal" />). C# lacks a built-in <c>Unit</c>; defining
///     one here avoids adding a NuGet dependency.
/// </summary>
public readonly record struct Unit
{
    public static readonly Unit Value = new();
}

internal static class ModalChrome
{
    /// <summary>
    ///     Wraps <paramref name="body"/> in the canonical Spectre Panel for all modal primitives.
    /// </summary>
    public static Panel BuildPanel(string title, IRenderable body) =>
        new Panel(body)
        {
            Border = BoxBorder.Rounded,
            BorderStyle = new Style(ThemeColors.Accent),
            Header = new PanelHeader($" [bold {ThemeColors.Markup.Accent}]{MarkupEscape.For(title)}[/] "),
            Padding = new Padding(1, 0, 1, 0)
        };

    /// <summary>
    ///     Builds a dim hint row. No leading blank separator — callers prepend one via
    ///     <see cref="WrapBodyWithHint"/> or add it manually when composing multiple rows.
    /// </summary>
    public static IRenderable BuildHint(string hint_text) =>
        new Markup($"[{ThemeColors.Markup.Dim}]{MarkupEscape.For(hint_text)}[/]");

    /// <summary>
    ///     Appends a blank separator row followed by the dim hint row to <paramref name="body_rows"/>
    ///     and returns the composed <see cref="Rows"/> renderable. Single source of truth for
    ///     the "blank + dim hint" tail pattern across all modal primitives.
    /// </summary>
    public static IRenderable WrapBodyWithHint(IEnumerable<IRenderable> body_rows, string hint_text)
    {
        // The input is copied into a new list, so the caller's sequence is never changed.
        var rows = body_rows.ToList();
        rows.Add(new Markup(""));
        rows.Add(BuildHint(hint_text));
        return new Rows(rows);
    }
}
