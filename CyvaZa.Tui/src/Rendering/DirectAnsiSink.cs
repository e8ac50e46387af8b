using CyvaZa.Tui;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Direct-ANSI sink — writes IRenderables straight to AnsiConsole without
/// starting a Spectre.Console.Live region. Lines scroll off the top of the
/// viewport once they exceed the terminal height and enter real terminal
/// scrollback. Spectre's Live renderer emits cursor-up + erase + rewrite per
/// frame regardless of viewport size, so Up-arrow on a histogram-style block
/// erases its rows — Live caps tall content. Direct output avoids this.
/// Trade-off: in-place status updates are lost; only await-completion ephemeral
/// lines skip the persistent write.
/// </summary>
public sealed class DirectAnsiSink : IScrollbackSink
{
	private Spectre.Console.Rendering.IRenderable? _toast;
	private Spectre.Console.Rendering.IRenderable? _ephemeral;

	/// <summary>
	/// Total physical line count the currently rendered stack occupies.
	/// Toast first, ephemeral second. Each <see cref="WriteEphemeral"/>
	/// or <see cref="WriteToast"/> erases these lines via cursor-up
	/// + erase-line, then re-renders the whole stack in the order
	/// Toast → Ephemeral. Without the cursor-up pass, updates would append
	/// below the previously-drawn block.
	/// </summary>
	private int _stack_height;

	public void MarkupLine(string markup)
	{
		AnsiConsole.MarkupLine(markup);
	}

	public void WriteLine()
	{
		AnsiConsole.WriteLine();
	}

	public void Write(Spectre.Console.Rendering.IRenderable renderable)
	{
		AnsiConsole.Write(renderable);
	}

	/// <summary>No-op scope — direct sink does not batch.</summary>
	private sealed class NullScope : IDisposable
	{
		public static readonly NullScope Instance = new();
		public void Dispose() { }
	}

	public System.IDisposable BeginBatch() => NullScope.Instance;

	/// <summary>
	/// Stash the renderable and re-render the ephemeral overlay via
	/// ANSI cursor control. The rendered line count is tracked and
	/// cursor-up × N + erase-line is emitted before each re-render,
	/// which keeps the overlay single-block in place.
	/// </summary>
	public void WriteEphemeral(Spectre.Console.Rendering.IRenderable renderable)
	{
		_ephemeral = renderable;
		RewriteStack();
	}

	public void WriteToast(Spectre.Console.Rendering.IRenderable toast)
	{
		_toast = toast;
		RewriteStack();
	}

	public void ClearEphemeral()
	{
		if (_ephemeral is null)
			return;
		_ephemeral = null;
		RewriteStack();
	}

	public void ClearToast()
	{
		if (_toast is null)
			return;
		_toast = null;
		RewriteStack();
	}

	/// <summary>
	/// Erase the previously-drawn stack and re-emit it as
	/// <c>Toast</c> then <c>Ephemeral</c>. Empty stack → just
	/// erase and return. The erase uses ANSI cursor-up + erase-line
	/// pairs.
	/// </summary>
	private void RewriteStack()
	{
		// The old stack is erased before redrawing, so the cursor ends up where the previous stack
		// began and the new stack lands in place.
		EraseStack();

		int total_lines = 0;
		if (_toast is not null)
		{
			AnsiConsole.Write(_toast);
			total_lines += MeasureRenderableHeight(_toast);
		}
		if (_ephemeral is not null)
		{
			AnsiConsole.Write(_ephemeral);
			total_lines += MeasureRenderableHeight(_ephemeral);
		}
		// The stored height must match what was just drawn; the next erase moves the cursor up
		// exactly this many rows.
		_stack_height = total_lines;
	}

	/// <summary>Erase the currently-drawn stack (cursor-up × N + erase-line).</summary>
	private void EraseStack()
	{
		// A zero height means nothing is on screen, so no cursor movement is emitted. This matters
		// because moving up would eat committed lines.
		if (_stack_height <= 0)
			return;
		for (int i = 0; i < _stack_height; i++)
		{
			// Cursor up one row, then clear the whole row. Repeating this N times walks back over
			// an N-row block.
			Console.Write("\x1b[1A");
			Console.Write("\x1b[2K");
		}
		_stack_height = 0;
	}

	/// <summary>
	/// Count physical lines a renderable occupies at the current
	/// terminal width: the number of line-break segments it renders
	/// to, plus one for a last row that does not end in a break.
	/// </summary>
	internal static int MeasureRenderableHeight(Spectre.Console.Rendering.IRenderable renderable)
	{
		try
		{
			int width = MarkupMeasure.TerminalWidth();
			// Measured at the same width AnsiConsole writes at, so wrapped rows are counted the
			// same way they appear on screen.
			var options = Spectre.Console.Rendering.RenderOptions.Create(AnsiConsole.Console, null);
			int count = 0;
			bool ends_with_break = false;
			foreach (var segment in renderable.Render(options, width))
			{
				if (segment.IsLineBreak)
					count++;
				ends_with_break = segment.IsLineBreak;
			}
			// Output ending in a break (a Panel's does) leaves the cursor on the row below it, so
			// its rows are just the breaks; otherwise the unfinished last row counts too.
			return ends_with_break ? count : count + 1;
		}
		catch
		{
			// Render may throw on markup parse errors — treat as 0 so
			// the erase pass leaves the screen alone (the previous
			// frame stays visible rather than vanishing).
			return 0;
		}
	}
}
