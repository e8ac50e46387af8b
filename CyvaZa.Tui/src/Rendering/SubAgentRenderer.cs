using CyvaZa.Core;
using CyvaZa.Core.Tools;
using CyvaZa.Tui;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Renders compact task tool output — streams the subagent's inner tool
/// calls as they complete, then writes a one-line summary on
/// completion. Matches Claude Code's task rendering convention.
/// </summary>
internal sealed class SubAgentRenderer
{
	// ⎿ (U+23BF BOTTOM SQUARE BRACKET) glyph connects sub-agent output under
	// a tool label. Matches claude-code's rendering convention (see Edit
	// diff subtree in DiffRenderer).
	private const string SubtreeGlyph = "\u23bf";
	/// <summary>
	/// U+25CF, the same glyph StreamingTextWriter uses.
	/// </summary>
	private const string AssistantGlyph = "\u25cf";
	private const string BorderGlyph = "\u2502";
	private readonly IScrollbackSink _sink;
	private sealed record ToolCallState(string Agent, string Name, string Input, DateTime StartTime);
	private readonly Dictionary<string, ToolCallState> _active_tools = [];
	/// <summary>
	/// Line buffer and tool counts per running agent, so sub-agents that run in parallel each keep
	/// their own lines and summary.
	/// </summary>
	private readonly Dictionary<string, (System.Text.StringBuilder LineBuffer, Dictionary<string, int> ToolCounts)> _agents = [];

	public SubAgentRenderer(IScrollbackSink sink)
	{
		_sink = sink;
	}

	public bool IsActive => _agents.Count > 0;

	public void Start(string agent_name)
	{
		using (_sink.BeginBatch())
		{
			// Tools left by a cancelled run are dropped when a new run starts.
			if (_agents.Count == 0) _active_tools.Clear();
			_agents[agent_name] = (new(), []);
		}
	}

	public void AppendStreamingText(string agent_name, string text)
	{
		if (!_agents.TryGetValue(agent_name, out var agent)) return;

		foreach (char c in text) {
			if (c == '\n') {
				FlushLineBuffer(agent.LineBuffer);
				continue;
			}
			if (c != '\r')
				agent.LineBuffer.Append(c);
		}
	}

	public void ToolCallStart(string agent_name, string call_id, string tool_name, string input)
	{
		FinalizeStreaming();

		// Call ids are numbered per agent loop, so the key carries the agent name too.
		var key = $"{agent_name}:{call_id}";
		_active_tools[key] = new ToolCallState(agent_name, tool_name, input, DateTime.UtcNow);
	}

	public void ToolCallComplete(string agent_name, string call_id, string tool_name, ToolResult result)
	{
		using (_sink.BeginBatch())
		{
			FinalizeStreaming();

			var key = $"{agent_name}:{call_id}";
			var elapsed = TimeSpan.Zero;
			var input = "";
			// A completion with no matching start is still shown, with zero elapsed time and empty
			// input.
			if (_active_tools.TryGetValue(key, out var state)) {
				elapsed = DateTime.UtcNow - state.StartTime;
				input = state.Input;
				_active_tools.Remove(key);
			}

			// Track counts for completion summary
			if (_agents.TryGetValue(agent_name, out var agent))
				agent.ToolCounts[tool_name] = agent.ToolCounts.GetValueOrDefault(tool_name, 0) + 1;

			string child_prefix = $"[{ThemeColors.Markup.Dim}]  {BorderGlyph}[/]";
			string arg_preview = ToolArgFormatter.Format(tool_name, input);
			string elapsed_str = $" [{ThemeColors.Markup.Dim}]({TimeFormat.Elapsed(elapsed)})[/]";
			string label_color = result.IsError ? ThemeColors.Markup.Error : ThemeColors.Markup.AccentSoft;
			string tool_label = string.IsNullOrEmpty(arg_preview)
				? $"{child_prefix} [{label_color}]{AssistantGlyph}[/] [bold]{MarkupEscape.For(tool_name)}[/]{elapsed_str}"
				: $"{child_prefix} [{label_color}]{AssistantGlyph}[/] [bold]{MarkupEscape.For(tool_name)}[/]([{ThemeColors.Markup.Tool}]{MarkupEscape.For(arg_preview)}[/]){elapsed_str}";
			_sink.MarkupLine(tool_label);
			if (result.IsError) {
				AppendErrorSubtree(result.Content);
				// Error output replaces the normal subtree; the tool-specific preview below is
				// skipped.
				return;
			}

			// Tools not listed here show only their label line.
			switch (tool_name)
			{
				case "Edit":
					AppendOutputSubtree(ToolArgFormatter.Format("Edit", input));
					break;
				case "Bash" or "Read" or "Grep" or "Glob" or "LS":
					AppendOutputSubtree(result.Content);
					break;
				case "Write":
					// Write success is just a confirmation line built from the input.
					AppendOutputSubtree(ToolArgFormatter.FormatWriteSummary(input));
					break;
			}
		}
	}

	public void Complete(string agent_name, TimeSpan elapsed)
	{
		using (_sink.BeginBatch())
		{
			FinalizeStreaming();

			// Show completion summary with tool breakdown
			if (_agents.Remove(agent_name, out var agent) && agent.ToolCounts.Count > 0)
			{
				var sb = new System.Text.StringBuilder();
				// With no tool completed, no summary line is written at all, but state is still
				// reset.
				sb.Append($"[{ThemeColors.Markup.Dim}]  {BorderGlyph} \u2500\u2500 {MarkupEscape.For(agent_name)} complete");
				foreach (var kvp in agent.ToolCounts)
				{
					sb.Append($" \u00b7 {MarkupEscape.For(kvp.Key)}");
					if (kvp.Value > 1)
						sb.Append($" \u00d7{kvp.Value}");
				}
				sb.Append($" ({TimeFormat.Elapsed(elapsed)}) \u2500\u2500[/]");
				_sink.MarkupLine(sb.ToString());
			}
		}
	}

	public void Progress(string agent_name, string message)
	{
		using (_sink.BeginBatch())
		{
			_sink.MarkupLine($"[{ThemeColors.Markup.Dim}]  {BorderGlyph} {MarkupEscape.For(message)}[/]");
		}
	}

	/// <summary>Return a compact summary of the most-recently started active tool.</summary>
	public string? ActiveToolDisplay()
	{
		if (_active_tools.Count == 0) return null;

		// Show the last started tool (most recent)
		var latest = _active_tools.Values.OrderByDescending(s => s.StartTime).First();
		string agent_name = latest.Agent;
		string arg_preview = ToolArgFormatter.Format(latest.Name, latest.Input);

		if (!string.IsNullOrEmpty(arg_preview))
			return $"[{agent_name}] {latest.Name}({arg_preview})";
		return $"[{agent_name}] {latest.Name}";
	}

	/// <summary>Flush any partially-buffered sub-agent text to scrollback.</summary>
	public void FinalizeStreaming()
	{
		foreach (var agent in _agents.Values)
			FlushLineBuffer(agent.LineBuffer);
	}

	private void FlushLineBuffer(System.Text.StringBuilder line_buffer)
	{
		if (line_buffer.Length == 0)
			return;
		string line = line_buffer.ToString();
		line_buffer.Clear();
		// Whitespace-only lines are discarded here, unlike the main stream, which keeps a single
		// blank line.
		if (string.IsNullOrWhiteSpace(line))
			return;
		string rendered = MarkdownLineRenderer.Render(line);
		_sink.MarkupLine($"[{ThemeColors.Markup.Dim}]  {BorderGlyph}[/] [{ThemeColors.Markup.Dim}]{rendered}[/]");
	}

	private void AppendOutputSubtree(string content)
	{
		if (string.IsNullOrWhiteSpace(content))
			return;
		var lines = content.Replace("\r", "").TrimEnd().Split('\n');
		// At most 6 lines are shown, each cut to 180 graphemes; the rest are reported only as a
		// count, with no expansion.
		int max = Math.Min(lines.Length, 6);
		for (int i = 0; i < max; i++)
		{
			var line = MarkupMeasure.TruncateByWidth(lines[i], 180);
			_sink.MarkupLine($"[{ThemeColors.Markup.Dim}]  {BorderGlyph}   {SubtreeGlyph} {MarkupEscape.For(line.TrimEnd())}[/]");
		}
		int more = lines.Length - max;
		if (more > 0)
			_sink.MarkupLine($"[{ThemeColors.Markup.Dim}]  {BorderGlyph}   {SubtreeGlyph} … ({more} more lines)[/]");
	}

	private void AppendErrorSubtree(string content)
	{
		if (string.IsNullOrWhiteSpace(content))
			return;
		var lines = content.Replace("\r", "").TrimEnd().Split('\n');
		// Errors show at most 3 lines, so a long error does not push the summary away.
		int max = Math.Min(lines.Length, 3);
		for (int i = 0; i < max; i++)
		{
			var line = MarkupMeasure.TruncateByWidth(lines[i], 180);
			_sink.MarkupLine($"[{ThemeColors.Markup.Dim}]  {BorderGlyph}[/]   [{ThemeColors.Markup.Error}]{SubtreeGlyph} {MarkupEscape.For(line.TrimEnd())}[/]");
		}
		if (lines.Length > max)
			_sink.MarkupLine($"[{ThemeColors.Markup.Dim}]  {BorderGlyph}[/]   [{ThemeColors.Markup.Error}]{SubtreeGlyph} … ({lines.Length - max} more lines)[/]");
	}
}
