using CyvaZa.Core.Session;
using CyvaZa.Core.Tools;
using Microsoft.Extensions.AI;

namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Coordinates all rendering concerns for the chat TUI:
/// user messages, streaming text, tool call lines, turn summaries, system messages, and sub-agent output.
/// Routes output through IScrollbackSink so it can be attached to a live display for repainting.
///
/// Thread safety: All public methods are protected by _lock to prevent concurrent rendering
/// from background threads and the main thread.
/// </summary>
public sealed class ChatRenderer
{
    /// <summary>
    /// Not readonly because AttachSink replaces the sink and every writer built on it.
    /// </summary>
    private IScrollbackSink _sink;
    private StreamingTextWriter _streaming;
    private ToolCallRenderer _tool_calls;
    private SubAgentRenderer _sub_agent;
    private WelcomeRenderer _welcome;
    private SystemMessageWriter _messages;
    private readonly object _lock = new();

    public ChatRenderer()
    {
        // Default sink writes straight to the terminal until a host attaches another one.
        _sink = new DirectAnsiSink();
        _streaming = new StreamingTextWriter(_sink);
        _tool_calls = new ToolCallRenderer(_sink);
        _sub_agent = new SubAgentRenderer(_sink);
        _welcome = new WelcomeRenderer(_sink);
        _messages = new SystemMessageWriter(_sink);
    }

    /// <summary>Terminal height in lines. Set by host.</summary>
    public int TerminalHeight
    {
        get { lock (_lock) return _tool_calls.TerminalHeight; }
        set { lock (_lock) _tool_calls.TerminalHeight = value; }
    }

    /// <summary>Sessions shown in the last welcome screen, for /resume N by position.</summary>
    public IReadOnlyList<SessionRecord> DisplayedSessions
    {
        get { lock (_lock) return _welcome.DisplayedSessions; }
    }

    /// <summary>
    /// Replaces the output sink and recreates all output dependencies.
    /// Preserves terminal height across swap.
    /// </summary>
    public void AttachSink(IScrollbackSink sink)
    {
        lock (_lock)
        {
            // Terminal height is the only state carried over; other writers start fresh, so
            // unflushed streaming text and collapsed tool groups are dropped.
            var terminal_height = _tool_calls.TerminalHeight;
            _sink = sink;
            _streaming = new StreamingTextWriter(sink);
            _tool_calls = new ToolCallRenderer(sink) { TerminalHeight = terminal_height };
            _sub_agent = new SubAgentRenderer(sink);
            _welcome = new WelcomeRenderer(sink);
            _messages = new SystemMessageWriter(sink);
        }
    }

    /// <summary>
    /// Appends streaming text from the agent's current response.
    /// </summary>
    public void AppendStreamingText(string text)
    {
        // Streaming text is buffered; other output kinds flush it first so partial lines are not
        // interleaved.
        lock (_lock) _streaming.Append(text);
    }

    /// <summary>
    /// Finalizes the current streaming line by flushing the buffer.
    /// Called when the agent's response completes or when switching to other output types.
    /// </summary>
    public void FinalizeStreaming()
    {
        lock (_lock) _streaming.Flush();
    }

    /// <summary>
    /// Signals tool call start.
    /// </summary>
    public void WriteToolCallStart(string call_id, string name, string input)
    {
        lock (_lock)
        {
            // Flush pending main and sub-agent streaming before the tool line so it starts on its
            // own line.
            FinalizePendingStreaming();
            _tool_calls.Start(call_id, name, input);
        }
    }

    /// <summary>
    /// Writes the tool call completion.
    /// </summary>
    public void WriteToolCallComplete(string call_id, string name, ToolResult result)
    {
        lock (_lock)
        {
            FinalizePendingStreaming();
            _tool_calls.Complete(call_id, name, result);
        }
    }

    /// <summary>
    /// Display string for the currently running tool. Checks the sub-agent renderer first,
    /// falls back to the main tool renderer.
    /// </summary>
    public string? ActiveToolDisplay()
    {
        lock (_lock)
        {
            // A running sub-agent tool takes precedence over the main agent's tool for display.
            return _sub_agent.ActiveToolDisplay() ?? _tool_calls.ActiveToolDisplay();
        }
    }

    /// <summary>
    /// Active sub-agent tool display.
    /// </summary>
    public string? ActiveSubAgentToolDisplay()
    {
        lock (_lock)
        {
            return _sub_agent.ActiveToolDisplay();
        }
    }

    /// <summary>
    /// Expands the most recently collapsed tool call group.
    /// </summary>
    public bool ExpandLastCollapsed()
    {
        lock (_lock)
        {
            return _tool_calls.ExpandLastCollapsed();
        }
    }

    /// <summary>
    /// Signals sub-agent start.
    /// </summary>
    public void WriteSubAgentStart(string agent_name)
    {
        lock (_lock)
        {
            FinalizePendingStreaming();
            _sub_agent.Start(agent_name);
        }
    }

    /// <summary>
    /// Sub-agent tool call start.
    /// </summary>
    public void WriteSubAgentToolCallStart(string agent_name, string call_id, string tool_name, string input)
    {
        // Unlike sub-agent start, these sub-agent calls do not flush main streaming text first.
        lock (_lock) _sub_agent.ToolCallStart(agent_name, call_id, tool_name, input);
    }

    /// <summary>
    /// Sub-agent tool call complete.
    /// </summary>
    public void WriteSubAgentToolCallComplete(string agent_name, string call_id, string tool_name, ToolResult result)
    {
        lock (_lock) _sub_agent.ToolCallComplete(agent_name, call_id, tool_name, result);
    }

    /// <summary>
    /// Appends streaming text from a sub-agent.
    /// </summary>
    public void AppendSubAgentStreamingText(string agent_name, string text)
    {
        lock (_lock) _sub_agent.AppendStreamingText(agent_name, text);
    }

    /// <summary>
    /// Writes sub-agent completion status line.
    /// </summary>
    public void WriteSubAgentComplete(string agent_name, TimeSpan elapsed)
    {
        lock (_lock) _sub_agent.Complete(agent_name, elapsed);
    }

    /// <summary>
    /// Writes sub-agent progress message.
    /// </summary>
    public void WriteSubAgentProgress(string agent_name, string message)
    {
        lock (_lock) _sub_agent.Progress(agent_name, message);
    }

    /// <summary>
    /// Renders a user message block.
    /// </summary>
    public void WriteUserMessage(string text)
    {
        lock (_lock)
        {
            FinalizePendingStreaming();
            // Once a prompt is sent the welcome list is left behind, so digits typed later are text.
            _welcome.ClearDisplayedSessions();
            _messages.WriteUserMessage(text);
        }
    }

    /// <summary>
    /// Renders a system message (e.g., commands executed, mode changes).
    /// </summary>
    public void WriteSystemMessage(string message)
    {
        lock (_lock)
        {
            FinalizePendingStreaming();
            _messages.WriteSystemMessage(message);
        }
    }

    /// <summary>
    /// Renders an error message.
    /// </summary>
    public void WriteErrorMessage(string message)
    {
        lock (_lock)
        {
            FinalizePendingStreaming();
            _messages.WriteErrorMessage(message);
        }
    }

    /// <summary>
    /// Renders turn completion summary with elapsed time.
    /// </summary>
    public void WriteTurnSummary(TimeSpan elapsed)
    {
        lock (_lock)
        {
            FinalizePendingStreaming();
            _messages.WriteTurnSummary(elapsed);
        }
    }

    /// <summary>
    /// Renders a recap summary.
    /// </summary>
    public void WriteRecap(string recap)
    {
        lock (_lock)
        {
            FinalizePendingStreaming();
            _messages.WriteRecap(recap);
        }
    }

    /// <summary>
    /// Renders a blank line for visual separation.
    /// </summary>
    public void WriteBlankLine()
    {
        lock (_lock)
        {
            FinalizePendingStreaming();
            _sink.WriteLine();
        }
    }

    /// <summary>
    /// Renders the welcome screen with session info and mode indicator.
    /// </summary>
    public void WriteWelcome(
        string model,
        string mode,
        string working_directory,
        IReadOnlyList<SessionRecord> recent_sessions,
        string? current_session_id)
    {
        lock (_lock)
        {
            FinalizePendingStreaming();
            _welcome.WriteWelcome(model, mode, working_directory, recent_sessions, current_session_id);
        }
    }

    /// <summary>
    /// Renders a session list display.
    /// </summary>
    public void WriteSessionList(IReadOnlyList<SessionRecord> sessions, string? current_session_id)
    {
        lock (_lock)
        {
            FinalizePendingStreaming();
            _welcome.WriteSessionList(sessions, current_session_id);
        }
    }

    /// <summary>
    /// Renders session history when resuming a previous chat.
    /// </summary>
    public void WriteSessionHistory(IReadOnlyList<ChatMessage> messages)
    {
        lock (_lock)
        {
            FinalizePendingStreaming();
            _welcome.WriteSessionHistory(messages);
        }
    }

    /// <summary>
    /// Clears the visual history.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            FinalizePendingStreaming();
            // Resetting tool calls discards collapsed groups, so ExpandLastCollapsed has nothing
            // to expand after a clear.
            _tool_calls.Reset();
            // Clearing displayed sessions stops a later /resume N from resolving against the old
            // list.
            _welcome.ClearDisplayedSessions();
            _welcome.WriteClearedDivider();
        }
    }

    /// <summary>
    /// Escapes Spectre.Console markup special characters in text.
    /// </summary>
    public static string Escape(string text) => MarkupEscape.For(text);

    /// <summary>
    /// Finalizes any pending streaming text before rendering structural output.
    /// </summary>
    private void FinalizePendingStreaming()
    {
        _streaming.Flush();
        _sub_agent.FinalizeStreaming();
    }
}
