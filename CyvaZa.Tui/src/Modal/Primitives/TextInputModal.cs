using System.Threading.Channels;
using CyvaZa.Tui.Rendering;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Modal.Primitives;

/// <summary>
/// Blocking modal that collects a single line of text from the operator
/// with an optional inline validator.
///
/// Text editing is deliberately minimal — Backspace, Delete, cursor
/// movement and printable-char insertion at the cursor — which is
/// enough for short reason strings.
///
/// Validation runs on Enter; an error message rides the ephemeral
/// surface below the prompt until the user edits again. Esc / Ctrl+C
/// resolves to null so the caller can tell cancellation apart from an
/// empty-text confirmation.
/// </summary>
public sealed class TextInputModal : ITuiModal<string?>
{
    private readonly string _title;
    private readonly string _prompt;
    private readonly string _initial_value;
    private readonly Func<string, string?>? _validator;

    public TextInputModal(
        string title,
        string prompt,
        string initial_value = "",
        Func<string, string?>? validator = null)
    {
        _title = title;
        _prompt = prompt;
        _initial_value = initial_value;
        _validator = validator;
    }

    public string Title => _title;

    public async Task<string?> ShowAsync(IModalContext ctx, CancellationToken ct)
    {
        var sink = ctx.Sink;
        var keys = ctx.Keys;
        // The buffer is a char list so that insertions and deletions at the cursor edit in place.
        var buffer = new List<char>(_initial_value);
        // Seed the cursor at end-of-buffer rather than 0 so typing
        // extends the initial value instead of landing in front of it.
        // Home/LeftArrow can relocate it.
        int cursor = buffer.Count;
        string? error = null;

        Render(sink, buffer, cursor, error);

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
                case ConsoleKey.Escape:
                    sink.ClearEphemeral();
                    return null;
                case ConsoleKey.C when (key.Modifiers & ConsoleModifiers.Control) != 0:
                    sink.ClearEphemeral();
                    return null;
                case ConsoleKey.Enter:
                {
                    // The candidate may be empty; an empty confirm returns "" rather than null.
                    var candidate = new string(buffer.ToArray());
                    if (_validator is not null)
                    {
                        // A non-null return from the validator blocks confirmation and becomes the
                        // error text; null accepts.
                        error = _validator(candidate);
                        if (error is not null)
                        {
                            Render(sink, buffer, cursor, error);
                            // After a failed validation the loop keeps the buffer and cursor
                            // exactly as they were.
                            continue;
                        }
                    }
                    sink.ClearEphemeral();
                    return candidate;
                }
                case ConsoleKey.Backspace:
                {
                    if (cursor > 0)
                    {
                        // Deletes the character to the left of the cursor, then moves the cursor
                        // back onto that spot.
                        buffer.RemoveAt(cursor - 1);
                        cursor--;
                    }
                    // Any edit clears the error, even one that changed nothing, such as Backspace
                    // at position 0.
                    error = null;
                    Render(sink, buffer, cursor, error);
                    continue;
                }
                case ConsoleKey.Delete:
                {
                    if (cursor < buffer.Count)
                    {
                        // Delete removes the character under the cursor and leaves the cursor
                        // where it is.
                        buffer.RemoveAt(cursor);
                    }
                    error = null;
                    Render(sink, buffer, cursor, error);
                    continue;
                }
                case ConsoleKey.LeftArrow:
                {
                    if (cursor > 0)
                    {
                        cursor--;
                    }
                    // Cursor movement keeps an existing error on screen, because only edits clear
                    // it.
                    Render(sink, buffer, cursor, error);
                    continue;
                }
                case ConsoleKey.RightArrow:
                {
                    if (cursor < buffer.Count)
                    {
                        cursor++;
                    }
                    Render(sink, buffer, cursor, error);
                    continue;
                }
                case ConsoleKey.Home:
                {
                    cursor = 0;
                    Render(sink, buffer, cursor, error);
                    continue;
                }
                case ConsoleKey.End:
                {
                    cursor = buffer.Count;
                    Render(sink, buffer, cursor, error);
                    continue;
                }
            }

            // Insert printable characters at the cursor. KeyChar is the
            // only field that resolves Shift-modifier output (e.g. "!")
            // without re-mapping the keyboard layout; the Key field is
            // returned as the unmodified device code.
            if (key.KeyChar >= ' ' && key.KeyChar < 127)
            {
                buffer.Insert(cursor, key.KeyChar);
                cursor++;
                // Re-render on every insert so the line reflects what
                // the operator typed in real time. Clear any stale error
                // since the operator is actively editing.
                error = null;
                Render(sink, buffer, cursor, error);
            }
        }

        sink.ClearEphemeral();
        // Cancellation or a closed channel returns null, the same as Esc.
        return null;
    }

    private void Render(IScrollbackSink sink, List<char> buffer, int cursor, string? error)
    {
        // Render the buffer in three segments so we can place the
        // literal block cursor between the text before and after it
        // without depending on terminal positioning. The block picks
        // up the modal accent so it reads as the "insert here" caret.
        //
        // MarkupEscape on each segment so a literal "[" or "]" in the
        // operator's typed text can't fire stray markup.
        var before = new string(buffer.ToArray(), 0, cursor);
        var beforeEsc = MarkupEscape.For(before);
        string cursorChar;
        // When the cursor sits inside the text, the highlighted block shows the character under
        // it; at the end it shows a space.
        if (cursor < buffer.Count)
        {
            var raw = buffer[cursor];
            cursorChar = MarkupEscape.For(raw.ToString());
        }
        else
        {
            cursorChar = " ";
        }

        // "after" skips the character at the cursor, which is drawn as the block; for "abc" with
        // the cursor at 1 the result is "a", "b", "c".
        var after = cursor < buffer.Count
            ? MarkupEscape.For(new string(buffer.ToArray(), cursor + 1, buffer.Count - cursor - 1))
            : "";

        var rows = new List<IRenderable>(3)
        {
            new Markup(MarkupEscape.For(_prompt)),
            new Markup(""),
            new Markup(
                $"[{ThemeColors.Markup.Text}]{beforeEsc}[/]" +
                $"[bold underline {ThemeColors.Markup.Accent}]{cursorChar}[/]" +
                $"[{ThemeColors.Markup.Text}]{after}[/]"),
        };
        if (error is not null)
        {
            rows.Add(new Markup(""));
            rows.Add(new Markup(
                $"[{ThemeColors.Markup.Error}]{MarkupEscape.For(error)}[/]"));
        }

        var body = ModalChrome.WrapBodyWithHint(rows, "Enter confirm  Esc cancel");
        sink.WriteEphemeral(ModalChrome.BuildPanel(_title, body));
    }
}
