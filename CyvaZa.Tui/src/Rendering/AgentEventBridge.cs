/*
 * Connects an AgentLoop, and a SubAgentRunner when one is given, to a ChatRenderer. The
 * constructor builds one lambda per event, and each lambda forwards the event's arguments to the
 * matching renderer method. Each lambda is kept in a field and added to its event. Dispose later
 * removes those same stored delegates. Sub-agent handlers are created and subscribed only when a
 * runner is passed in. Because the lambdas capture the renderer, it stays reachable until Dispose
 * detaches them.
 */
using CyvaZa.Core.Agent;
using CyvaZa.Core.SubAgents;
using CyvaZa.Core.Tools;

namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Subscribes to AgentLoop events and routes them to ChatRenderer for display.
/// Maintains the mapping from Core events (OnStreamingText, OnToolCallStart, etc.) to TUI rendering methods.
/// </summary>
public sealed class AgentEventBridge : IDisposable
{
    /// <summary>
    /// Kept so Dispose detaches from the same loop instance the constructor subscribed to.
    /// </summary>
    private readonly AgentLoop _agent_loop;
    private readonly SubAgentRunner? _sub_agent_runner;
    /// <summary>
    /// Handlers are stored rather than written inline because -= removes only a delegate equal to
    /// one that was added. A new lambda written in Dispose would match nothing, so the renderer
    /// would keep receiving events.
    /// </summary>
    private readonly Action<string> _on_streaming_text;
    private readonly Action<string, string, string> _on_tool_call_start;
    private readonly Action<string, string, ToolResult> _on_tool_call_complete;
    private readonly Action<string> _on_agent_message;
    /// <summary>
    /// These six stay null when no runner is given. The constructor sets all of them together, so a
    /// non-null _sa_on_start means every sub-agent handler exists.
    /// </summary>
    private readonly Action<string>? _sa_on_start;
    private readonly Action<string, TimeSpan>? _sa_on_complete;
    private readonly Action<string, string, string, string>? _sa_on_tool_start;
    private readonly Action<string, string, string, ToolResult>? _sa_on_tool_complete;
    private readonly Action<string, string>? _sa_on_streaming;
    private readonly Action<string, string>? _sa_on_progress;

    private bool _disposed;

    /// <summary>
    /// Initializes the event bridge. Subscribes to all AgentLoop rendering events.
    /// </summary>
    public AgentEventBridge(ChatRenderer renderer, AgentLoop agent_loop, SubAgentRunner? sub_agent_runner = null)
    {
        // The renderer is checked but not stored in a field; only the lambdas below hold it.
        ArgumentNullException.ThrowIfNull(renderer);
        ArgumentNullException.ThrowIfNull(agent_loop);

        _agent_loop = agent_loop;
        _sub_agent_runner = sub_agent_runner;

        // Main agent event handlers
        _on_streaming_text = (text) => renderer.AppendStreamingText(text);

        // The call id keeps parallel calls of one tool apart.
        _on_tool_call_start = (call_id, name, input) => renderer.WriteToolCallStart(call_id, name, input);

        _on_tool_call_complete = (call_id, name, result) => renderer.WriteToolCallComplete(call_id, name, result);

        // The loop's agent messages are rendered as system messages, which flush pending streaming
        // text first.
        _on_agent_message = (message) => renderer.WriteSystemMessage(message);

        // Subscribe to main agent events
        agent_loop.OnStreamingText += _on_streaming_text;
        agent_loop.OnToolCallStart += _on_tool_call_start;
        agent_loop.OnToolCallComplete += _on_tool_call_complete;
        agent_loop.OnAgentMessage += _on_agent_message;

        // Subscribe to sub-agent events
        if (sub_agent_runner is not null)
        {
            // Every sub-agent handler passes the agent name through, so the renderer receives
            // which sub-agent each event belongs to.
            _sa_on_start = (name) => renderer.WriteSubAgentStart(name);
            _sa_on_complete = (name, elapsed) => renderer.WriteSubAgentComplete(name, elapsed);
            _sa_on_tool_start = (agent, call_id, tool, input) => renderer.WriteSubAgentToolCallStart(agent, call_id, tool, input);
            _sa_on_tool_complete = (agent, call_id, tool, result) => renderer.WriteSubAgentToolCallComplete(agent, call_id, tool, result);
            _sa_on_streaming = (agent, text) => renderer.AppendSubAgentStreamingText(agent, text);
            _sa_on_progress = (agent, message) => renderer.WriteSubAgentProgress(agent, message);

            sub_agent_runner.OnSubAgentStart += _sa_on_start;
            sub_agent_runner.OnSubAgentComplete += _sa_on_complete;
            sub_agent_runner.OnToolCallStart += _sa_on_tool_start;
            sub_agent_runner.OnToolCallComplete += _sa_on_tool_complete;
            sub_agent_runner.OnStreamingText += _sa_on_streaming;
            sub_agent_runner.OnProgress += _sa_on_progress;
        }
    }

    public void Dispose()
    {
        // Returns early on repeat calls, so the handlers are removed once.
        if (_disposed) return;
        _disposed = true;

        _agent_loop.OnStreamingText -= _on_streaming_text;
        _agent_loop.OnToolCallStart -= _on_tool_call_start;
        _agent_loop.OnToolCallComplete -= _on_tool_call_complete;
        _agent_loop.OnAgentMessage -= _on_agent_message;

        // The runner check and the handler check hold together, since both are set only when a
        // runner was passed to the constructor.
        if (_sub_agent_runner is not null && _sa_on_start is not null)
        {
            _sub_agent_runner.OnSubAgentStart -= _sa_on_start;
            _sub_agent_runner.OnSubAgentComplete -= _sa_on_complete;
            _sub_agent_runner.OnToolCallStart -= _sa_on_tool_start;
            _sub_agent_runner.OnToolCallComplete -= _sa_on_tool_complete;
            _sub_agent_runner.OnStreamingText -= _sa_on_streaming;
            _sub_agent_runner.OnProgress -= _sa_on_progress;
        }
    }
}
