using CyvaZa.Tui;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Renders inline diffs for Edit tool results. Shows a capped preview,
/// with the omitted lines going into collapsed state (expandable via ctrl+o).
/// Connected to the output below an Edit label via the claude-code subtree
/// convention (<c>⎿</c> glyph). When output exceeds the cap, a
/// "… press Ctrl+O to expand" line is written so the user sees it inline.
/// </summary>
internal static class DiffRenderer
{
	// ⎿ (U+23BF BOTTOM SQUARE BRACKET) glyph used to connect tool output under a tool label.
	private const string SubtreeGlyph = "\u23bf";

	/// <summary>Render diff for Edit tool inline with syntax coloring. Long diffs are capped.</summary>
	public static void AppendInlineDiff(string input, int output_cap, Stack<CollapsedEntry> collapsed, IScrollbackSink sink)
	{
		string? old_text = ToolArgFormatter.ExtractJsonString(input, "old_string");
		string? new_text = ToolArgFormatter.ExtractJsonString(input, "new_string");
		// If either side is missing from the tool input, nothing is written and nothing is pushed
		// for expansion.
		if (old_text is null || new_text is null) return;

		string[] old_lines = NormalizeLines(old_text);
		string[] new_lines = NormalizeLines(new_text);
		
		// Old lines get the lower half of the cap and new lines the rest, each at least one line.
		// A cap of 7 gives 3 removed lines and 4 added; a cap of 0 or 1 still shows one line of
		// each.
		int half = Math.Max(1, output_cap / 2);
		int visible_old = half;
		int visible_new = Math.Max(1, output_cap - visible_old);
		// Lines past the cap keep their -/+ marker so the expanded view still reads as a diff.
		List<string> full_omitted = [];

		int old_visible_count = Math.Min(old_lines.Length, visible_old);
		int new_visible_count = Math.Min(new_lines.Length, visible_new);
		for (int i = 0; i < old_visible_count; i++)
		{
			var l = old_lines[i].TrimEnd();
			sink.MarkupLine($"  [{ThemeColors.Markup.DiffRemoved}]{SubtreeGlyph} -[/] {MarkupEscape.For(l)}");
		}
		for (int i = old_visible_count; i < old_lines.Length; i++)
			full_omitted.Add("- " + old_lines[i].TrimEnd());
		for (int i = 0; i < new_visible_count; i++)
		{
			var l = new_lines[i].TrimEnd();
			sink.MarkupLine($"  [{ThemeColors.Markup.DiffAdded}]{SubtreeGlyph} +[/] {MarkupEscape.For(l)}");
		}
		for (int i = new_visible_count; i < new_lines.Length; i++)
			full_omitted.Add("+ " + new_lines[i].TrimEnd());

		// An entry is pushed only when something was actually hidden, so Ctrl+O never expands an
		// empty block.
		if (full_omitted.Count > 0)
		{
			collapsed.Push(new CollapsedEntry(full_omitted));
			sink.MarkupLine($"  [{ThemeColors.Markup.Dim}]{SubtreeGlyph} … press Ctrl+O to expand ({full_omitted.Count} more lines)[/]");
		}
	}

	/// <summary>
	/// CRLF and bare CR both become LF. Trailing newlines are dropped so a final newline adds no
	/// empty diff row, but an empty string still yields one empty line.
	/// </summary>
	private static string[] NormalizeLines(string text) =>
		text.Replace("\r\n", "\n").Replace("\r", "\n").TrimEnd('\n').Split('\n');
}
