using CyvaZa.Tui;

namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Incrementally formats streamed assistant text so that lines render as soon
/// as a newline arrives, with inline markdown applied per-line.
/// </summary>
internal sealed class StreamingTextWriter
{
	// U+25CF BLACK CIRCLE — inline-text assistant glyph. Matches the
	// ToolCallStart label glyph.
	private const string AssistantGlyph = "\u25cf";

	private readonly IScrollbackSink _sink;
	private bool _is_streaming;
	private bool _stream_first_line_done;
	private bool _last_emitted_was_empty;
	private readonly System.Text.StringBuilder _line_buffer = new();
	// Code fence tracking — when a streaming line starts with ``` we stash the
	// language hint (if any) so subsequent content lines render as code until
	// the matching closing fence, which sets it back to null.
	private string? _open_fence_lang;

	public StreamingTextWriter(IScrollbackSink sink)
	{
		_sink = sink;
	}

	public bool IsStreaming => _is_streaming;

	public void Append(string text)
	{
		// State resets only at the start of a stream. Flush ends the stream, and the next Append
		// starts a fresh reply with the ● prefix.
		if (!_is_streaming) {
			_is_streaming = true;
			_stream_first_line_done = false;
			_line_buffer.Clear();
		}

		// Split on newlines, flushing complete lines immediately.
		// Trailing \n produces an extra empty segment at the end.
		var segments = text.Split('\n');
		for (int i = 0; i < segments.Length; i++) {
			foreach (char c in segments[i]) {
				// Skip \r — fragments may be CRLF-split across boundary
				if (c != '\r')
					_line_buffer.Append(c);
			}
			// After every segment except the last, flush the accumulated line
			if (i < segments.Length - 1)
				FlushLineBuffer();
		}
	}

	/// <summary>Flush any partial content still in the buffer and reset state.</summary>
	public void Flush()
	{
		if (!_is_streaming)
			return;

		// A stream that ended on a newline has nothing buffered, so no extra empty line is emitted
		// here.
		if (_line_buffer.Length > 0)
			FlushLineBuffer();

		_is_streaming = false;
		_stream_first_line_done = false;
		_last_emitted_was_empty = false;
		_open_fence_lang = null;
	}

	/// <summary>
	/// Flush the accumulated line buffer. Applies markdown to codeblock fences,
	/// headings, and bullets directly — no repaint sweep needed.
	/// </summary>
	private void FlushLineBuffer()
	{
		string line = _line_buffer.ToString();
		_line_buffer.Clear();

		// Drop repeated empty lines to prevent model-generated blank-line floods.
		bool is_empty = _open_fence_lang is null
			&& string.IsNullOrWhiteSpace(line);
		if (is_empty) {
			// Leading blank lines before any content are dropped, as are consecutive blanks.
			if (_last_emitted_was_empty || !_stream_first_line_done)
				return;
		}

		// Emit a leading blank line before the very first content line of the
		// stream so the assistant response detaches from any prior scrollback.
		if (!_stream_first_line_done)
			_sink.WriteLine();

		bool is_fence = line.StartsWith("```");
		string rendered;

		if (is_fence && _open_fence_lang == null) {
			// Opening fence — record lang.
			string lang = line.Length > 3 ? line[3..].Trim() : "";
			_open_fence_lang = lang;
			rendered = MarkdownLineRenderer.Render(line);
		} else if (is_fence && _open_fence_lang != null) {
			// Closing fence.
			string close_lang = line.Length > 3 ? line[3..].Trim() : "";
			// A fence tagged with a different language does not close the block and is rendered as
			// code.
			if (close_lang.Length == 0 || string.Equals(close_lang, _open_fence_lang, StringComparison.OrdinalIgnoreCase)) {
				_open_fence_lang = null;
				rendered = MarkdownLineRenderer.Render(line);
			} else {
				rendered = $"[{ThemeColors.Markup.Code}]{MarkdownLineRenderer.Escape(line)}[/]";
			}
		} else if (_open_fence_lang != null) {
			// Inside an open fence — code.
			rendered = $"[{ThemeColors.Markup.Code}]{MarkdownLineRenderer.Escape(line)}[/]";
		} else {
			rendered = MarkdownLineRenderer.Render(line);
		}

		// Line prefix: continuation lines get a dim │ bar, first line gets ●
		string prefix = _stream_first_line_done
			? $"[{ThemeColors.Markup.Dim}]│[/] "
			: $"[{ThemeColors.Markup.Accent}]{AssistantGlyph}[/] ";

		// Emit the whole line as one markup line.
		_sink.MarkupLine($"{prefix}[{ThemeColors.Markup.Text}]{rendered}[/]");
		_stream_first_line_done = true;
		_last_emitted_was_empty = is_empty;
	}
}
