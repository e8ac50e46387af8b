namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Renders system messages, user messages, errors, and turn summaries to the transcript panel.
/// </summary>
internal sealed class SystemMessageWriter
{
    private const string UserGlyph = "❯";
    private const string AssistantGlyph = "●";
    private readonly IScrollbackSink _sink;

    public SystemMessageWriter(IScrollbackSink sink)
    {
        _sink = sink;
    }

    /// <summary>
    /// Write a user's input message with a ❯ prefix, blank-line separated from
    /// any preceding content. Multiline input's continuation lines are indented to
    /// align under the message text.
    /// </summary>
    public void WriteUserMessage(string text)
    {
        // Every method batches its writes, so a multi-line message reaches the sink as one unit
        // and cannot interleave with other output.
        using var _ = _sink.BeginBatch();
        _sink.WriteLine();
        // Carriage returns are stripped before splitting, so CRLF input does not leave a stray
        // '\r' on each line; empty input still yields one line carrying just the glyph.
        var lines = text.Replace("\r", "").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i == 0)
            {
                _sink.MarkupLine($"[{ThemeColors.Markup.User}]{UserGlyph}[/] {MarkupEscape.For(lines[i])}");
            }
            else
            {
                // Two spaces line continuation lines up under the text after "❯ ".
                _sink.MarkupLine("  " + MarkupEscape.For(lines[i]));
            }
        }
    }

    /// <summary>
    /// Write a system message in the system color.
    /// </summary>
    public void WriteSystemMessage(string message)
    {
        using var _ = _sink.BeginBatch();
        // The message is escaped, so brackets in the text are shown literally instead of being
        // read as Spectre markup.
        _sink.MarkupLine($"[{ThemeColors.Markup.System}]{MarkupEscape.For(message)}[/]");
    }

    public void WriteErrorMessage(string message)
    {
        using var _ = _sink.BeginBatch();
        _sink.MarkupLine($"[{ThemeColors.Markup.Error}]{MarkupEscape.For(message)}[/]");
    }

    public void WriteTurnSummary(TimeSpan elapsed)
    {
        using var _ = _sink.BeginBatch();
        var elapsedText = TimeFormat.Elapsed(elapsed);
        // A blank line separates the timing from the turn output above it.
        _sink.WriteLine();
        _sink.MarkupLine($"[{ThemeColors.Markup.Dim}]{AssistantGlyph} {MarkupEscape.For(elapsedText)}[/]");
    }

    /// <summary>
    /// Render the session recap line. Single dim block with a "※ recap:" prefix
    /// on the first line and continuation lines indented to align under the recap
    /// text.
    /// </summary>
    public void WriteRecap(string recap)
    {
        using var _ = _sink.BeginBatch();
        const string prefix = "※ recap: ";
        var lines = recap.Replace("\r", "").Split('\n');
        // The indent matches the prefix length (10 chars), so continuation lines sit under the
        // first character of the recap text.
        var indent = new string(' ', prefix.Length);
        for (var i = 0; i < lines.Length; i++)
        {
            var display = i == 0 ? prefix : indent;
            // The prefix is escaped together with the line; it holds no markup of its own, so
            // escaping it changes nothing.
            _sink.MarkupLine($"[{ThemeColors.Markup.Dim}]{MarkupEscape.For(display + lines[i])}[/]");
        }
    }
}
