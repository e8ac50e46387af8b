using CyvaZa.Tui.Completion;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Input;

/// <summary>
/// aider-style prompt editor: multi-line input buffer + slash completion popup +
/// up/down history.
/// The editor composes InputBuffer (text + caret), CompletionPopup (slash menu),
/// and PromptHistory into a single rendering surface.
/// </summary>
public sealed class PromptEditor
{
    private readonly InputBuffer _buffer = new();
    private readonly CompletionPopup _popup = new();
    private readonly PromptHistory _history;
    private readonly Func<string, int, CompletionResult>? _completion_handler;
    private readonly string _placeholder;
    private readonly int _max_visible_lines;

    public PromptEditor(PromptHistory history, Func<string, int, CompletionResult>? completion_handler = null,
                        string placeholder = "Ask anything", int max_visible_lines = 6)
    {
        _history = history;
        _completion_handler = completion_handler;
        _placeholder = placeholder;
        _max_visible_lines = max_visible_lines;
    }

    public InputBuffer Buffer => _buffer;
    public CompletionPopup Popup => _popup;
    public string Text => _buffer.Text;
    public bool IsEmpty => _buffer.IsEmpty;

    public void Clear()
    {
        _buffer.Clear();
        _popup.Dismiss();
        _history.Reset();
    }

    public void Insert(char ch)
    {
        _buffer.Insert(ch);
        RecomputeCompletions();
    }

    public void InsertText(string text)
    {
        _buffer.Insert(text);
        RecomputeCompletions();
    }

    public void SetText(string text)
    {
        _buffer.SetText(text, text.Length);
        RecomputeCompletions();
    }

    public void Backspace()
    {
        _buffer.Backspace();
        RecomputeCompletions();
    }

    public void Delete()
    {
        _buffer.Delete();
        RecomputeCompletions();
    }

    public void DeleteWordLeft()
    {
        _buffer.DeleteWordLeft();
        RecomputeCompletions();
    }

    public void NewLine()
    {
        // Multi-line editing: typing newline inserts \n and clears any popup.
        _popup.Dismiss();
        _buffer.InsertNewline();
        RecomputeCompletions();
    }

    public bool TryAcceptCompletion()
    {
        if (!_popup.IsActive) return false;
        var item = _popup.AcceptedItem();
        if (item is null) return false;
        var result = _popup.Current;
        // The replace range comes from the completion result that produced the popup, so it is
        // valid only while the buffer is unchanged since the last RecomputeCompletions.
        _buffer.ReplaceRange(result.ReplaceStart, result.ReplaceLength, item.ReplacementText);
        _popup.Dismiss();
        return true;
    }

    public void DismissPopup() => _popup.Dismiss();
    public bool MovePopupUp() { if (!_popup.IsActive) return false; _popup.MoveUp(); return true; }
    public bool MovePopupDown() { if (!_popup.IsActive) return false; _popup.MoveDown(); return true; }

    public void Left() => _buffer.Left();
    public void Right() => _buffer.Right();
    public void Home() => _buffer.Home();
    public void End() => _buffer.End();
    public void WordLeft() => _buffer.WordLeft();
    public void WordRight() => _buffer.WordRight();

    /// <summary>
    /// Returns false when there is neither a line above the caret nor an older history entry, so
    /// the caller can give the key another use.
    /// </summary>
    public bool TryHistoryPrev()
    {
        // Multi-line buffer: Up arrow moves caret within buffer if not on first line.
        if (_buffer.LineCount > 1 && _buffer.Up()) return true;
        // History receives the current text, so it can hand back the unsent draft when
        // the user steps forward past the newest entry.
        if (_history.Previous(_buffer.Text) is string prev)
        {
            _buffer.SetText(prev, -1);
            _popup.Dismiss();
            return true;
        }
        return false;
    }

    public bool TryHistoryNext()
    {
        // Down moves within the buffer until the caret reaches the last line; only then does it
        // step forward through history.
        if (_buffer.LineCount > 1 && _buffer.CursorLine < _buffer.LineCount - 1)
        {
            _buffer.Down();
            return true;
        }
        if (_history.Next() is string next)
        {
            _buffer.SetText(next, -1);
            _popup.Dismiss();
            return true;
        }
        return false;
    }

    // Submit override: when set, the editor routes Submit() to this callback instead of
    // returning the text to the REPL.
    private Action<string>? _submit_override;

    /// <summary>
    /// Installs a submit override. While it is active, Submit() calls this callback
    /// with the buffer text and clears the buffer — the text is NOT added to history.
    /// The returned IDisposable clears the override on dispose.
    /// Throws InvalidOperationException if an override is already active.
    /// </summary>
    public IDisposable SetSubmitOverride(Action<string> on_submit)
    {
        // Only one override may be active, so a nested modal cannot silently replace the callback
        // of an outer one.
        if (_submit_override is not null)
            throw new InvalidOperationException("PromptEditor already has an active submit override.");

        _submit_override = on_submit;
        return new SubmitOverrideScope(this, on_submit);
    }

    /// <summary>
    /// Directly clears the submit override without disposing the scope.
    /// </summary>
    public void ClearSubmitOverride() => _submit_override = null;

    /// <summary>Returns true if a submit override is currently installed.</summary>
    public bool HasSubmitOverride => _submit_override is not null;

    /// <summary>
    /// Trailing newlines are trimmed before the text is handed on, but history stores the fully
    /// trimmed form so entries that differ only in whitespace look alike.
    /// </summary>
    public string Submit()
    {
        var text = _buffer.Text.TrimEnd('\n', '\r');
        _buffer.Clear();
        _popup.Dismiss();
        // Buffer, popup and history cursor are reset before the override runs, so a callback that
        // writes back into the editor starts from an empty state.
        _history.Reset();

        if (_submit_override is { } override_cb)
        {
            override_cb(text);
            // Text sent to the override is never added to history, even when it is not blank.
            return string.Empty; // REPL should treat empty string as "no-op"
        }

        // Whitespace-only submissions still return their text but leave history unchanged.
        if (!string.IsNullOrWhiteSpace(text))
            _history.Add(text.Trim());
        return text;
    }

    private void RecomputeCompletions()
    {
        // With no handler the popup is closed on every edit, so it can never show stale items.
        if (_completion_handler is null) { _popup.Dismiss(); return; }
        var result = _completion_handler(_buffer.Text, _buffer.CaretIndex);
        _popup.Update(result);
    }

    public IRenderable RenderPopup() => _popup.Render();

    public IRenderable RenderBody()
    {
        // The empty state draws an inverted space as the caret, followed by the escaped
        // placeholder.
        if (_buffer.IsEmpty)
            return new Markup($"[{ThemeColors.Markup.User}]❯[/] [invert] [/][{ThemeColors.Markup.Dim}]{Escape(_placeholder)}[/]");

        var sb = new System.Text.StringBuilder();
        var nlines = _buffer.LineCount;
        var cursor_line = _buffer.CursorLine;
        var cursor_col = _buffer.CursorCol;

        var window_start = 0;
        // The window scrolls so the caret line is always the bottom visible line. For example, 10
        // lines, 6 visible and the caret on line 8 gives window_start 3, showing lines 3 to 8.
        if (nlines > _max_visible_lines)
            window_start = Math.Max(0, cursor_line - _max_visible_lines + 1);

        var window_end = Math.Min(nlines, window_start + _max_visible_lines);
        for (var i = window_start; i < window_end; i++)
        {
            if (i > window_start) sb.Append('\n');
            // Only buffer line 0 gets the prompt glyph; other lines are indented two spaces to
            // line up under it.
            var prefix = i == 0 ? $"[{ThemeColors.Markup.User}]❯[/] " : "  ";
            sb.Append(prefix);
            var line = _buffer.GetLine(i);
            // Render the caret character with highlighting if this is the caret line
            if (i == cursor_line)
                sb.Append(RenderLineWithCaret(line, cursor_col, i == 0, _buffer.Text));
            else
                sb.Append(PromptHighlighter.HighlightLine(line, i == 0, _buffer.Text));
        }
        return new Markup(sb.ToString());
    }

    private static string RenderLineWithCaret(string line, int caret_col, bool is_first_line, string full_text)
    {
        // A caret at or past the end of the line is drawn as an inverted trailing space.
        if (caret_col >= line.Length)
            return PromptHighlighter.HighlightLine(line, is_first_line, full_text) + "[invert] [/]";
        var prefix = line[..caret_col];
        // The caret covers a whole text element, so a surrogate pair or combining sequence is not
        // split into invalid halves.
        var caret_len = System.Globalization.StringInfo.GetNextTextElementLength(line, caret_col);
        if (caret_len <= 0) caret_len = 1;
        var ch = line.Substring(caret_col, caret_len);
        var suffix = line[(caret_col + caret_len)..];
        var sb = new System.Text.StringBuilder();
        sb.Append(PromptHighlighter.HighlightLine(prefix, is_first_line, full_text));
        sb.Append("[invert]");
        sb.Append(Escape(ch));
        sb.Append("[/]");
        // The suffix passes false for the first-line flag so slash or bang coloring is not applied
        // again partway through the line.
        sb.Append(PromptHighlighter.HighlightLine(suffix, false, full_text));
        return sb.ToString();
    }

    private static string Escape(string s) => s.Replace("[", "[[").Replace("]", "]]");

    private sealed class SubmitOverrideScope : IDisposable
    {
        private readonly PromptEditor _editor;
        private readonly Action<string> _expected;
        private bool _disposed;

        public SubmitOverrideScope(PromptEditor editor, Action<string> expected)
        {
            _editor = editor;
            _expected = expected;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Only clears the override it installed; if ClearSubmitOverride was called and a new
            // override set, disposing the old scope leaves the new one in place.
            if (ReferenceEquals(_editor._submit_override, _expected))
                _editor._submit_override = null;
        }
    }
}

/// <summary>
/// Lightweight syntax coloring for the prompt buffer. Highlights leading slash
/// commands, @mentions, and bang-shell shortcuts so the user sees what the agent
/// will interpret before submitting.
/// </summary>
public static class PromptHighlighter
{
    public static string HighlightLine(string line, bool is_first_line, string full_text)
    {
        var sb = new System.Text.StringBuilder();
        // Slash and bang detection look at the whole buffer, not this fragment, so a caret split
        // inside line 0 still colors the prefix.
        var is_slash_start = is_first_line && full_text.StartsWith('/');
        var is_bang_start = is_first_line && full_text.StartsWith('!');

        var i = 0;
        // Slash command at line 0 only: color the command word.
        if (is_slash_start)
        {
            var j = line.IndexOf(' ');
            // The command word runs to the first space, or to the end of the line if there is
            // none.
            var word_end = j < 0 ? line.Length : j;
            sb.Append($"[bold {ThemeColors.Markup.Accent}]");
            sb.Append(Escape(line[..word_end]));
            sb.Append("[/]");
            i = word_end;
        }
        // Bang shell shorthand at line 0 only.
        else if (is_bang_start && line.Length > 0)
        {
            sb.Append($"[bold {ThemeColors.Markup.System}]!");
            sb.Append("[/]");
            i = 1;
        }

        for (; i < line.Length; i++)
        {
            // @token mentions: highlight and color through the next whitespace.
            if (line[i] == '@' && (i == 0 || char.IsWhiteSpace(line[i - 1])))
            {
                var end = i + 1;
                while (end < line.Length && !char.IsWhiteSpace(line[end])) end++;
                // A lone "@" with nothing after it falls through and is emitted as a plain
                // character.
                if (end > i + 1)
                {
                    var token = line[i..end];
                    sb.Append($"[{ThemeColors.Markup.Tool}]");
                    sb.Append(Escape(token));
                    sb.Append("[/]");
                    i = end - 1;  // -1, the outer loop increments
                    continue;
                }
            }
            // Inline literal brackets need doubling.
            var c = line[i];
            if (c is '[') sb.Append("[[");
            else if (c is ']') sb.Append("]]");
            else sb.Append(c);
        }
        return sb.ToString();
    }

    private static string Escape(string s) => s.Replace("[", "[[").Replace("]", "]]");
}
