using System.Globalization;
using Spectre.Console;

namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Helpers for measuring and truncating summary strings and tool-call args
/// to fit the terminal width budget. The markup builders concatenate short
/// pieces, and the resulting single-line markup can overrun the terminal
/// width. Pre-truncating here keeps the inline row clean (no overflow, no
/// cursor drift across re-renders).
/// </summary>
public static class MarkupMeasure
{
	/// <summary>
	/// Approximate the active terminal width in columns. Prefers Spectre's
	/// current console profile because AnsiConsole owns the live rendering
	/// surface; falls back to the OS console size, then the legacy 80 default.
	/// </summary>
	public static int TerminalWidth()
	{
		try
		{
			// A zero or negative width from either source falls through to the next one.
			int width = AnsiConsole.Console.Profile.Width;
			if (width > 0)
				return width;
		}
		catch
		{
			// The console profile may be unavailable in tests or during
			// early startup; fall through to the OS console size.
		}

		try
		{
			int width = Console.WindowWidth;
			if (width > 0)
				return width;
		}
		catch
		{
			// Headless hosts and some CI environments do not expose a console.
			// Keep the historical default rather than failing a UI redraw.
		}
		return 80;
	}

	/// <summary>
	/// Visible cell width of Spectre markup (i.e. the rendered text length, not
	/// the raw markup byte length). Walks the input, treating <c>[[</c> → 1 cell,
	/// <c>]]</c> → 1 cell, <c>[style]</c>…<c>[/]</c> → 0 cells (styled but not
	/// counted), and a stray <c>]</c> as 0 cells. Useful for padding a
	/// fixed-width column when its content carries style markup. Handles
	/// surrogate pairs and multi-byte grapheme clusters via
	/// <see cref="StringInfo.GetNextTextElementLength(string, int)"/> so each
	/// grapheme counts by its cell width: a wide CJK / emoji glyph takes the 2
	/// cells the terminal gives it, so a padded line does not wrap.
	/// </summary>
	public static int VisibleLength(string markup)
	{
		if (string.IsNullOrEmpty(markup))
			return 0;

		// Walk the markup char by char (Spectre's escape rules):
		//   `[[` → literal `[` (1 visible cell)
		//   `]]` → literal `]` (1 visible cell)
		//   `[style]` / `[/]` → style tags, NOT counted
		//   string content → grapheme cluster counted as 1 visible cell
		// Surrogate pairs and multi-byte grapheme clusters (CJK, emoji with
		// skin-tone / ZWJ) are walked via StringInfo.GetNextTextElementLength
		// so we don't step in the middle of a code point and miscount the
		// pad.
		int visible = 0;
		bool in_tag = false;
		int tag_open_index = -1;
		int i = 0;
		while (i < markup.Length)
		{
			char c = markup[i];
			// The lookahead comes before opening a tag, so "[[" is never read as a tag start.
			if (c == '[')
			{
				// `[[` is an escaped literal, single `[` opens a tag.
				if (i + 1 < markup.Length && markup[i + 1] == '[')
				{
					visible++;
					i += 2;
					continue;
				}
				in_tag = true;
				tag_open_index = i;
				i++;
				continue;
			}
			if (c == ']')
			{
				if (in_tag)
				{
					// `]` closing a tag — closing tag consumes the bracket
					// but contributes zero visible cells.
					in_tag = false;
					i++;
					continue;
				}
				if (i + 1 < markup.Length && markup[i + 1] == ']')
				{
					visible++;
					i += 2;
					continue;
				}
				// Bare `]` outside any tag is a Spectre parse error at
				// render time; consume it as zero cells so callers don't
				// crash mid-walk.
				i++;
				continue;
			}
			if (in_tag)
			{
				// Tag content (e.g. style name) doesn't count.
				i++;
				continue;
			}
			// Text content — grapheme-cluster-aware so a multi-byte glyph
			// (CJK, emoji with skin-tone / ZWJ) counts by Spectre's cell width
			// rather than having its surrogate halves counted separately.
			int cluster_len = StringInfo.GetNextTextElementLength(markup, i);
			visible += Math.Max(1, markup.Substring(i, Math.Max(1, cluster_len)).GetCellWidth());
			// This guard makes sure the loop always advances, even if no text element length is
			// returned.
			i += cluster_len > 0 ? cluster_len : 1;
		}

		// An open tag at the end — markup is malformed — but we still
		// count the unconsumed characters from the `[` on so the caller's
		// pad math doesn't lose track of the visible cells.
		if (in_tag && tag_open_index >= 0)
			visible += markup.Length - tag_open_index;

		return visible;
	}

	/// <summary>
	/// Truncate <paramref name="text"/> to <paramref name="max_width"/> visible
	/// characters using grapheme-cluster semantics (no escape doubling,
	/// no style walk), appending "…" when truncation occurred. Returns "" when
	/// <paramref name="max_width"/> &lt;= 0 or <paramref name="text"/> is empty.
	/// </summary>
	public static string TruncateByWidth(string text, int max_width)
	{
		// Truncate-to-N-graphemes-then-…. Both the budget walk and the
		// final cut go through StringInfo so a CJK / emoji grapheme cluster
		// is counted as 1 and never gets sliced mid-surrogate-pair.
		if (max_width <= 0 || string.IsNullOrEmpty(text))
			return string.Empty;
		var info = new StringInfo(text);
		int grapheme_count = info.LengthInTextElements;
		if (grapheme_count <= max_width)
			return text;
		// Reserve room for the trailing "…" by truncating to
		// `max_width - 1` graphemes. SubstringByTextElements keeps a
		// returned slice whole-glyph.
		int keep = max_width - 1;
		// A budget of 1 leaves room only for the ellipsis.
		if (keep <= 0)
			return "…";
		return info.SubstringByTextElements(0, keep) + "…";
	}
}
