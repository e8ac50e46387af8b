/*
 * Holds the latest CompletionResult passed to Update, together with a selected index and a scroll
 * offset. MoveUp and MoveDown change the selection and wrap around at either end. AcceptedItem
 * returns the selected entry, and Render draws the visible window as Spectre markup with counts of
 * the hidden items.
 */
using System;
using System.Text;

using CyvaZa.Tui.Completion;

using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Input;

// Popup window over a CompletionResult snapshot, with its own selection
// state. Caps visible items at MAX_VISIBLE and auto-scrolls: when the
// selection moves past the bottom of the window the first visible item
// shifts so the selection always stays in view.
public sealed class CompletionPopup
{
    private const int MAX_VISIBLE = 10;

    /// <summary>
    /// Starts Inactive, so IsActive stays false until Update supplies a result with items.
    /// </summary>
    private CompletionResult _result = CompletionResult.Inactive;

    private int _selected;
    private int _first_visible;

    public bool IsActive => _result.IsActive && _result.Items.Count > 0;
    public int Selected => _selected;
    public int FirstVisible => _first_visible;
    public CompletionResult Current => _result;

    public void Update(CompletionResult result)
    {
        // The selection is kept across refreshes only when the item count is unchanged and the
        // index is still in range; otherwise it returns to the top.
        if (_result.Items.Count != result.Items.Count || _selected >= result.Items.Count)
        {
            _selected = 0;
            _first_visible = 0;
        }
        _result = result;
        ClampViewport();
    }

    public void Dismiss()
    {
        _result = CompletionResult.Inactive;
        _selected = 0;
        _first_visible = 0;
    }

    public void MoveUp()
    {
        if (!IsActive) return;
        int max = _result.Items.Count;
        if (_selected == 0)
        {
            // Wrapping up from the first item shows the last page. For example, with 25 items the
            // selection becomes 24 and the first visible item becomes 15.
            _selected = max - 1;
            _first_visible = Math.Max(0, max - MAX_VISIBLE);
            return;
        }
        _selected--;
        if (_selected < _first_visible)
            _first_visible = _selected;
    }

    public void MoveDown()
    {
        if (!IsActive) return;
        int max = _result.Items.Count;
        if (_selected == max - 1)
        {
            _selected = 0;
            _first_visible = 0;
            return;
        }
        _selected++;
        // Example: with rows 0–9 shown, moving to 10 sets the first visible row to 1, so rows 1–10
        // are shown.
        if (_selected >= _first_visible + MAX_VISIBLE)
            _first_visible = _selected - MAX_VISIBLE + 1;
    }

    private void ClampViewport()
    {
        int count = _result.Items.Count;
        if (count == 0)
        {
            _first_visible = 0;
            return;
        }
        // Keeps the window full at the end of the list. With 12 items, the first visible row can
        // be at most 2.
        int max_first = Math.Max(0, count - MAX_VISIBLE);
        if (_first_visible > max_first) _first_visible = max_first;
        if (_first_visible < 0) _first_visible = 0;
    }

    /// <summary>
    /// Returns null when the popup is inactive.
    /// </summary>
    public CompletionItem? AcceptedItem() =>
        IsActive ? _result.Items[_selected] : null;

    public IRenderable Render()
    {
        var snap = _result;
        // An inactive popup renders as empty text rather than as nothing.
        if (!IsActive) return new Text(string.Empty);

        int total = snap.Items.Count;
        int start = _first_visible;
        int end = Math.Min(total, start + MAX_VISIBLE);

        // The top line counts the items hidden above the window, and the bottom line counts those
        // hidden below it.
        bool arrow_up_above = start > 0;
        bool arrow_down_below = end < total;

        var sb = new StringBuilder();
        // Tracks whether a line has been written, so newlines go only between lines and never
        // before the first one.
        bool wrote_line = false;

        if (arrow_up_above)
        {
            sb.Append($"[{ThemeColors.Markup.Dim}]  ↑ {start} more[/]");
            wrote_line = true;
        }

        for (int v = start; v < end; v++)
        {
            var item = snap.Items[v];
            if (wrote_line) sb.Append('\n');

            bool sel = v == _selected;
            string marker = sel ? "❯" : " ";
            string color = sel ? ThemeColors.Markup.Accent : ThemeColors.Markup.AccentSoft;
            sb.Append($"[{color}]{marker} {Escape(item.DisplayLabel)}[/]");
            if (!string.IsNullOrEmpty(item.Description))
                sb.Append($"  [{ThemeColors.Markup.Dim}]{Escape(item.Description)}[/]");

            wrote_line = true;
        }

        if (arrow_down_below)
        {
            int remaining = total - end;
            sb.Append($"\n[{ThemeColors.Markup.Dim}]  … {remaining} more[/]");
        }

        return new Markup(sb.ToString());
    }

    /// <summary>
    /// Doubles the brackets so that labels and descriptions are not read as Spectre markup tags.
    /// </summary>
    private static string Escape(string s) => s.Replace("[", "[[").Replace("]", "]]");
}
