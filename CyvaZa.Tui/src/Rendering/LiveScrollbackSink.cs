using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Live-region sink — committed lines are written through AnsiConsole above
/// a Spectre.Console.Live region, and the toast / ephemeral overlays are
/// composed into the Live target together with the dynamic layout. Lines are
/// padded to the terminal width so shorter frames leave no residue.
/// </summary>
public sealed class LiveScrollbackSink(Spectre.Console.LiveDisplayContext ctx, Func<IRenderable> layout_fn) : IScrollbackSink
{
	private readonly Spectre.Console.LiveDisplayContext _ctx = ctx;
	private readonly Func<Spectre.Console.Rendering.IRenderable> _layout_fn = layout_fn;
	private Spectre.Console.Rendering.IRenderable? _ephemeral;
	private Spectre.Console.Rendering.IRenderable? _toast;
	/// <summary>
	/// A single lock covers committed writes and Live target updates, keeping the overlay state and
	/// the frame consistent with each other.
	/// </summary>
	private readonly object _gate = new();

	public void MarkupLine(string markup)
	{
		// Go through AnsiConsole directly. Spectre.Console.Live renders this
		// above the dynamic layout region. Holding the gate keeps a
		// periodic tick's layout update from interleaving with a streamed line.
		lock (_gate)
		{
			// Tabs are expanded before padding, because the width math counts each tab as one
			// cell.
			AnsiConsole.MarkupLine(PadToWidth(ExpandTabs(markup), MarkupMeasure.TerminalWidth()));
		}
	}

	public void WriteLine()
	{
		lock (_gate)
		{
			// A blank line is padded to the full width so it overwrites any leftovers on that row.
			AnsiConsole.MarkupLine(PadToWidth(string.Empty, MarkupMeasure.TerminalWidth()));
		}
	}

	/// <summary>
	/// Expand tab characters to 4 spaces. Spectre.Console's markup
	/// writer counts <c>\t</c> as a single-cell glyph, so converting
	/// to spaces here keeps the width padding aligned with what the
	/// terminal actually shows.
	/// </summary>
	internal static string ExpandTabs(string markup)
	{
		if (markup.IndexOf('\t') < 0)
			return markup;
		return markup.Replace("\t", "    ", StringComparison.Ordinal);
	}

	public void Write(Spectre.Console.Rendering.IRenderable renderable)
	{
		// Arbitrary renderables (tool output panels, multi-line diffs)
		// are written directly so Spectre's Live keeps them above the toast.
		//
		// Wrapped in <see cref="PaddedRenderable"/> so the
		// outgoing content (tool-call label, diff subtree, panel
		// borders) covers every cell of the terminal width.
		lock (_gate)
		{
			AnsiConsole.Write(new PaddedRenderable(renderable, MarkupMeasure.TerminalWidth()));
		}
	}

	/// <summary>
	/// Pad a rendered-markup line to a multiple of <paramref name="width"/>
	/// visible cells. Spectre.Console.Live treats lines as variable-width
	/// units — when the prior frame was longer than the current one, the
	/// trailing residue of the prior frame stays visible. Padding each
	/// committed line to a full-width unit erases the prior frame's
	/// residue in one pass. An empty line is padded to exactly the
	/// terminal width.
	/// </summary>
	internal static string PadToWidth(string markup, int width)
	{
		// With a non-positive width there is nothing to pad to, so the markup is returned
		// unchanged.
		if (width <= 0)
			return markup;
		// Each row of a multi-line markup is padded on its own, so no row keeps a prior frame's residue.
		if (markup.Contains('\n'))
			return string.Join('\n', markup.Split('\n').Select(line => PadToWidth(line, width)));
		int visible = MarkupMeasure.VisibleLength(markup);
		if (visible == 0)
			return markup + new string(' ', width);
		// Padding fills the last wrapped row. With width 80, 85 visible cells get 75 spaces and
		// exactly 160 get none.
		int remainder = visible % width;
		if (remainder == 0)
			return markup;
		return markup + new string(' ', width - remainder);
	}

	public System.IDisposable BeginBatch() => NullScope.Instance;

	private sealed class NullScope : System.IDisposable
	{
		public static readonly NullScope Instance = new();
		public void Dispose() { }
	}

	public void WriteEphemeral(Spectre.Console.Rendering.IRenderable renderable)
	{
		lock (_gate)
		{
			_ephemeral = renderable;
			_ctx.UpdateTarget(BuildEffectiveLayout());
		}
	}

	public void ClearEphemeral()
	{
		lock (_gate)
		{
			if (_ephemeral is null)
				return;
			_ephemeral = null;
			_ctx.UpdateTarget(BuildEffectiveLayout());
		}
	}

	public void WriteToast(Spectre.Console.Rendering.IRenderable toast)
	{
		lock (_gate)
		{
			_toast = toast;
			_ctx.UpdateTarget(BuildEffectiveLayout());
		}
	}

	public void ClearToast()
	{
		lock (_gate)
		{
			if (_toast is null)
				return;
			_toast = null;
			_ctx.UpdateTarget(BuildEffectiveLayout());
		}
	}

	/// <summary>
	/// Refresh Spectre.Console.Live layout with the current ephemeral /
	/// toast state.
	/// </summary>
	public void RefreshLive()
	{
		lock (_gate)
		{
			_ctx.UpdateTarget(BuildEffectiveLayout());
		}
	}

	/// <summary>
	/// Compose the Live region's painted rows for this frame: a blank
	/// shadow row on top, then the active toast and any ephemeral
	/// content, then the dynamic layout rows (input pane, etc.). With
	/// neither toast nor ephemeral set, the layout is returned as is.
	/// </summary>
	private Spectre.Console.Rendering.IRenderable BuildEffectiveLayout()
	{
		var layout = _layout_fn();
		// Without an overlay the layout is returned unwrapped, so no shadow row is added.
		if (_ephemeral is null && _toast is null)
			return layout;

		int width = MarkupMeasure.TerminalWidth();
		// A single full-width blank row at the TOP of the Live area,
		// painting over residue left by a taller prior frame before the
		// new content lands.
		Spectre.Console.Rendering.IRenderable shadow = new Markup(
			new string(' ', System.Math.Max(1, width)),
			null);

		var rows = new List<Spectre.Console.Rendering.IRenderable> { shadow };
		if (_toast is not null)
			rows.Add(new PaddedRenderable(_toast, width));

		if (_ephemeral is not null)
			rows.Add(new PaddedRenderable(_ephemeral, width));
		// The layout stays last so the input pane stays at the bottom beneath the overlays.
		rows.Add(layout);
		return new Spectre.Console.Rows(rows);
	}
}

internal sealed class PaddedRenderable(Spectre.Console.Rendering.IRenderable inner, int width) : Spectre.Console.Rendering.IRenderable
{
	private readonly Spectre.Console.Rendering.IRenderable _inner = inner;
	private readonly int _width = width;

	/// <summary>
	/// The reported width is fixed whatever maxWidth is passed in.
	/// </summary>
	public Measurement Measure(RenderOptions options, int maxWidth)
	{
		// Tell Spectre.Console.Live the renderable occupies a full
		// terminal-width column.
		return new Measurement(_width, _width);
	}

	/// <summary>
	/// Track the cursor column across segments and pad before each
	/// line break. Column is reset on <see cref="Segment.LineBreak"/>.
	/// Trailing pad is emitted at the end when the last row is unterminated.
	/// </summary>
	public IEnumerable<Spectre.Console.Rendering.Segment> Render(RenderOptions options, int maxWidth)
	{
		int col = 0;
		foreach (var segment in _inner.Render(options, maxWidth))
		{
			if (segment.IsLineBreak)
			{
				// A row already at or past the width gets no padding; no negative pad is
				// attempted.
				if (col < _width)
					yield return new Spectre.Console.Rendering.Segment(new string(' ', _width - col));
				col = 0;
				yield return segment;
				continue;
			}
			col += CellWidth(segment.Text);
			yield return segment;
		}
		// A last row that is empty gets no padding, so content ending in a line break adds no
		// blank row.
		if (col > 0 && col < _width)
			yield return new Spectre.Console.Rendering.Segment(new string(' ', _width - col));
	}

	/// <summary>
	/// Per-rune cell-width approximation. Letters and digits at or above
	/// U+1100 that fall in an East-Asian wide / fullwidth range occupy
	/// 2 cells; other runes from U+1100 up (emoji) take Spectre's cell width,
	/// as the terminal does; control + format characters occupy 0; everything else 1.
	/// </summary>
	private static int CellWidth(string text)
	{
		int w = 0;
		foreach (var rune in text.EnumerateRunes())
		{
			var category = System.Text.Rune.GetUnicodeCategory(rune);
			if (category is System.Globalization.UnicodeCategory.Control or System.Globalization.UnicodeCategory.Format)
				continue;
			// Only letters and digits from U+1100 up are tested for wide ranges. Emoji such as the
			// status bar's 📎 are two cells wide; counted as one, the padded row wraps.
			if (System.Text.Rune.IsLetterOrDigit(rune) && rune.Value >= 0x1100)
				w += IsEastAsianWide(rune) ? 2 : 1;
			else if (rune.Value >= 0x1100)
				w += Math.Max(1, rune.ToString().GetCellWidth());
			else
				w++;
		}
		return w;
	}

	private static bool IsEastAsianWide(System.Text.Rune rune)
	{
		int v = rune.Value;
		return (v >= 0x1100 && v <= 0x115F)
			|| (v >= 0x2E80 && v <= 0x303E)
			|| (v >= 0x3041 && v <= 0x33BF)
			|| (v >= 0x3400 && v <= 0x4DBF)
			|| (v >= 0x4E00 && v <= 0xA4CF)
			|| (v >= 0xA960 && v <= 0xA97C)
			|| (v >= 0xAC00 && v <= 0xD7A3)
			|| (v >= 0xF900 && v <= 0xFAFF)
			|| (v >= 0xFE30 && v <= 0xFE6B)
			|| (v >= 0xFF01 && v <= 0xFF60)
			|| (v >= 0xFFE0 && v <= 0xFFE6)
			|| (v >= 0x20000 && v <= 0x2FA1F)
			|| (v >= 0x30000 && v <= 0x3134F);
	}
}
