using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyvaZa.Acp.Context;
using CyvaZa.Acp.Protocol;
using CyvaZa.Core.Agent;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;
using CyvaZa.Core.Providers.Middleware;
using CyvaZa.Core.Session;
using CyvaZa.Core.Tools;
using CyvaZa.Core.Tools.BuiltIn;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using ToolCallContent = CyvaZa.Acp.Protocol.ToolCallContent;

namespace CyvaZa.Acp.Server;

/// <summary>
/// Wraps an <see cref="AgentLoop"/> for ACP session management, bridging a single prompt
/// turn's event delegates to ACP <c>session/update</c> notifications.
/// </summary>
public sealed class AcpSession : IAsyncDisposable
{
	private readonly string _session_id;
	private readonly AgentLoop _agent_loop;
	private readonly AcpToolContext _tool_context;
	private readonly Action<SessionUpdateParams> _send_notification;
	private readonly Func<AcpSession, Task<ConfigOptionUpdate>>? _build_config_option_update;
	private readonly ISessionStore _session_store;
	private readonly RecapService? _recap_service;
	private readonly IChatClientHolder? _chat_client_holder;
	private readonly IChatClientFactory? _client_factory;
	private CostTrackingChatClient? _cost_tracker;
	private readonly long _context_window_tokens;
	private readonly ILogger<AcpSession> _logger;
	private readonly object _lock = new();
	/// <summary>Makes a flush's copy and send one step, so overlapping flushes send their text in order.</summary>
	private readonly Lock _flush_lock = new();
	private readonly StringBuilder _text_buffer = new();
	private readonly StringBuilder _thought_buffer = new();
	private readonly ConcurrentDictionary<string, ToolCallStartUpdate> _in_flight_tool_calls = new();

	/// <summary>Tool call IDs whose <see cref="ToolCallProgressUpdate"/> should be suppressed
	/// because <c>session/cancel</c> already synthesised a terminal status for them. Checked in
	/// <see cref="HandleToolCallComplete"/> before firing the real-result update.</summary>
	private readonly ConcurrentDictionary<string, byte> _cancelled_tool_calls = new();

	/// <summary>Per-tool-call linked cancellation sources kept alive while a permission
	/// request is awaiting the agent. Allows <see cref="Cancel"/> to abort an outstanding
	/// <c>session/request_permission</c> round-trip without waiting for the IDE.</summary>
	private readonly ConcurrentDictionary<string, CancellationTokenSource> _pending_permission_cts = new();
	private bool _title_emitted;
	private CancellationTokenSource? _current_prompt_cts;
	private string? _current_agent_message_id;
	private string? _current_agent_thought_id;
	private Timer? _flush_timer;
	private string _current_model = string.Empty;

	public AcpSession(
		string session_id,
		AgentLoop agent_loop,
		AcpToolContext tool_context,
		Action<SessionUpdateParams> send_notification,
		ISessionStore session_store,
		ILogger<AcpSession> logger,
		RecapService? recap_service = null,
		bool has_existing_title = false,
		CostTrackingChatClient? cost_tracker = null,
		long context_window_tokens = 0,
		Func<AcpSession, Task<ConfigOptionUpdate>>? build_config_option_update = null,
		IChatClientHolder? chat_client_holder = null,
		IChatClientFactory? client_factory = null)
	{
		_session_id = session_id;
		_agent_loop = agent_loop;
		_tool_context = tool_context;
		_send_notification = send_notification;
		_build_config_option_update = build_config_option_update;
		_session_store = session_store;
		_recap_service = recap_service;
		_chat_client_holder = chat_client_holder;
		_client_factory = client_factory;
		_cost_tracker = cost_tracker;
		_context_window_tokens = context_window_tokens;
		_logger = logger;
		_title_emitted = has_existing_title;

		_agent_loop.OnStreamingText += HandleStreamingText;
		_agent_loop.OnStreamingThought += HandleStreamingThought;
		_agent_loop.OnToolCallStart += HandleToolCallStart;
		_agent_loop.OnToolCallExecuting += HandleToolCallExecuting;
		_agent_loop.OnToolCallComplete += HandleToolCallComplete;
		_agent_loop.OnAgentMessage += HandleAgentMessage;
	}

	public string SessionId => _session_id;

	public bool IsRunning => _current_prompt_cts is not null;

	/// <summary>
	/// Gets the current permission mode of the underlying agent loop.
	/// </summary>
	public PermissionMode CurrentPermissionMode => _agent_loop.CurrentPermissionMode;

	/// <summary>
	/// Clears the in-memory conversation history while preserving the persisted session record.
	/// </summary>
	internal async Task ClearMessagesAsync(CancellationToken cancellation_token)
	{
		_agent_loop.ClearMessages();
		// Only the message list is rewritten. The stored session record and its title remain.
		await _session_store.SaveMessagesAsync(_session_id, _agent_loop.Messages, cancellation_token);
	}

	public string CurrentModel => _current_model;

	/// <summary>The current model's info: the holder's (configured) info first, then ModelCapabilities.</summary>
	public ModelInfo CurrentModelInfo => ModelInfoResolver.Resolve(_current_model, _chat_client_holder?.CurrentModelInfo);

	/// <summary>Tracks the budget most recently passed to <see cref="AgentLoop.SetThinkingBudget"/>
	/// because the agent loop doesn't expose a public getter. Surfaced through
	/// <see cref="ThinkingBudgetTokens"/>.</summary>
	private int _agent_loop_options_budget;

	/// <summary>Sets the model id without swapping the client. Used at session creation when the
	/// caller already constructed the client with that model. <see cref="SetModel"/> is the
	/// runtime entry that swaps both halves together.</summary>
	internal void SetInitialModel(string model_id)
	{
		_current_model = model_id;
	}

	/// <summary>Updates the session's thinking-token budget mid-conversation. Forwards to
	/// the underlying <see cref="AgentLoop.SetThinkingBudget"/> — the agent loop rebuilds
	/// its own <c>ChatOptions</c> on the next turn. Useful when the user wants to apply
	/// model-appropriate budgets (Anthropic needs explicit budgets; <c>gpt-5-codex</c> and
	/// o-series can run with the floor effectively absent).</summary>
	public int ThinkingBudgetTokens => _agent_loop_options_budget;

	public void SetThinkingBudget(int budget_tokens)
	{
		// The value is kept locally because the loop offers no getter for it.
		_agent_loop_options_budget = budget_tokens;
		_agent_loop.SetThinkingBudget(budget_tokens);
	}

	/// <summary>
	/// Swaps the underlying chat client mid-conversation. Throws <see cref="InvalidOperationException"/>
	/// when called while a prompt is in flight — switching mid-turn would observably mix two
	/// models' responses inside one agent turn.
	/// </summary>
	/// <remarks>
	/// When a chat client holder and a client factory are wired, the previous client is
	/// disposed through the factory once the new one is in place.
	/// </remarks>
	public void SetModel(IChatClient chat_client, string model_id, ModelInfo? model_info = null)
	{
		// This check comes before any state changes, so a rejected switch leaves the client and
		// the model id untouched.
		if (IsRunning)
		{
			throw new InvalidOperationException(
				"Cannot switch models while a prompt is in flight. Cancel the current turn first.");
		}

		// When a holder is wired the agent loop, sub-agent tool, and session all share
		// the same mutable reference — a single holder.Set fans the new client out and
		// hands us back the previous one for disposal. The per-loop SetChatClient path
		// is the fallback for tests / alternate hosts that don't use a holder.
		if (_chat_client_holder is not null)
		{
			IChatClient? previous = _chat_client_holder.Current;
			_chat_client_holder.Set(chat_client, model_id, model_info);
			// The old client is disposed only when it differs from the new one. Disposing the same
			// instance would kill the client just installed.
			if (_client_factory is not null && previous is not null && !ReferenceEquals(previous, chat_client))
			{
				_client_factory.DisposeClient(previous);
			}
		}
		else
		{
			// Without a holder, only the agent loop receives the new client, and no previous
			// client is disposed.
			_agent_loop.SetChatClient(chat_client, model_id);
		}

		// Keep the session's reported model id in sync with the client just installed, and count
		// usage on its cost tracker from now on.
		_current_model = model_id;
		_cost_tracker = CostTrackingChatClient.FindIn(chat_client);
	}

	/// <summary>
	/// Exposes the per-session tool context so the host can wire the model holder into
	/// the AgentTool factory before the second-stage session is constructed.
	/// </summary>
	internal AcpToolContext ToolContext => _tool_context;

	/// <summary>
	/// Submits a user message and blocks until the agent loop completes, streaming
	/// all session update notifications via the configured send_notification callback.
	/// </summary>
	public async Task<SessionPromptResult> RunPromptAsync(
		ChatMessage user_message, CancellationToken cancellation_token, string? user_message_id = null)
	{
		using CancellationTokenSource prompt_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation_token);

		_current_prompt_cts = prompt_cts;
		// While the turn runs, streamed text and thoughts are batched and sent every 50 ms instead
		// of per token. The last partial batch is flushed explicitly before saving.
		_flush_timer = new Timer(_ => FlushBuffers(), null, 50, 50);

		// Reset per-turn correlation state so the first streaming / tool events of this
		// prompt produce fresh IDs. The tool-call map is keyed by the SDK's tool_call_id,
		// so leaving stale entries around would corrupt the in-flight tracking for
		// subsequent turns.
		_in_flight_tool_calls.Clear();
		// Ids cancelled in an earlier turn are forgotten here. A reused id in this turn will then
		// report its real result.
		_cancelled_tool_calls.Clear();
		_current_agent_message_id = null;
		_current_agent_thought_id = null;

		try
		{
			AgentStopReason stop_reason = await _agent_loop.RunAsync(user_message, _tool_context, prompt_cts.Token);

			FlushBuffers();
			// Saving uses CancellationToken.None so history is still written when the caller's
			// token has already fired.
			await _session_store.SaveMessagesAsync(_session_id, _agent_loop.Messages, CancellationToken.None);
			EmitUpdatedAtNotice();

			SessionUsage? usage = SnapshotUsageAndEmit();
			string acp_stop_reason = MapStopReason(stop_reason);
			_logger.LogDebug(
				"Returning session/prompt result (stopReason={StopReason}) for session {SessionId}",
				acp_stop_reason, _session_id);
			// Fire-and-forget so the prompt result isn't held up by title generation. The method
			// catches its own non-cancellation failures.
			_ = TryDeriveAndEmitTitleAsync(CancellationToken.None);
			return new SessionPromptResult(acp_stop_reason, usage, user_message_id);
		}
		catch (OperationCanceledException)
		{
			FlushBuffers();
			// A turn cancelled other than through Cancel, e.g. by the client's $/cancel_request,
			// still finalises its in-flight tool calls.
			FinaliseInFlightToolCallsAsCancelled();
			// The cancelled path flushes, saves, stamps activity and reports usage just like the
			// normal path. A cancelled turn still keeps its partial history and cost.
			await _session_store.SaveMessagesAsync(_session_id, _agent_loop.Messages, CancellationToken.None);
			EmitUpdatedAtNotice();
			SessionUsage? usage = SnapshotUsageAndEmit();
			_ = TryDeriveAndEmitTitleAsync(CancellationToken.None);
			return new SessionPromptResult("cancelled", usage, user_message_id);
		}
		finally
		{
			if (_flush_timer is not null)
			{
				await _flush_timer.DisposeAsync();
				_flush_timer = null;
			}

			// Clearing the source makes IsRunning false, which lets SetModel run again. This
			// happens after the timer is disposed, so no scheduled flush can run once the turn is
			// reported as finished.
			Interlocked.Exchange(ref _current_prompt_cts, null);
		}
	}

	/// <summary>
	/// Applies <paramref name="mode"/> to the agent loop and tool context, then sends a
	/// <c>session/config_option_update</c> carrying the session's current configuration.
	/// No-op for the config update when the session was constructed without a
	/// build-options callback.
	/// </summary>
	/// <remarks>
	/// Fire-and-forget: builds and emits the <see cref="ConfigOptionUpdate"/> on a thread-pool
	/// task rather than awaiting it inline, so a caller on the JSON-RPC read thread is not
	/// blocked waiting on a reply that the same thread would have to dispatch.
	/// </remarks>
	public void SetMode(PermissionMode mode)
	{
		ApplyMode(mode);
		if (_build_config_option_update is not null)
		{
			// Fire-and-forget on a thread-pool task so the caller (which may be the JSON-RPC
			// read thread) isn't blocked. Wrap the await in try/catch so a build-option
			// throw doesn't surface as an unobserved task exception — losing the broadcast
			// is preferable to crashing the agent loop's tool-call-complete path.
			_ = Task.Run(async () =>
			{
				try
				{
					ConfigOptionUpdate update =
						await _build_config_option_update(this).ConfigureAwait(false);
					SendUpdate(update);
				}
				catch
				{
					/* updated when the next config-affecting event fires. */
				}
			});
		}
	}

	/// <returns>Awaitable variant; resolves once the broadcast has been dispatched.</returns>
	public async Task SetModeAsync(PermissionMode mode)
	{
		ApplyMode(mode);
		if (_build_config_option_update is not null)
		{
			// Unlike SetMode, a build failure here propagates to the caller.
			ConfigOptionUpdate update = await _build_config_option_update(this).ConfigureAwait(false);
			SendUpdate(update);
		}
	}

	private void ApplyMode(PermissionMode mode)
	{
		// The loop and the tool context each hold a copy of the mode. Both are set together so
		// they never disagree.
		bool is_plan = mode == PermissionMode.Plan;
		_agent_loop.IsPlanMode = is_plan;
		_agent_loop.CurrentPermissionMode = mode;
		_tool_context.IsPlanMode = is_plan;
		_tool_context.CurrentPermissionMode = mode;

		// The editor's dropdown still uses 'plan' / 'build' / 'ask' as ACP mode ids, so
		// emit the legacy 'currentMode_update' alongside the 'config_option_update'.
		// Editors that haven't yet picked up config options keep updating their mode dropdown.
		string legacy_mode_id = AcpModeCatalog.ToAcpId(mode);
		// The legacy mode update is sent synchronously, before any config option update.
		SendUpdate(new CurrentModeUpdate(legacy_mode_id));
	}

	/// <summary>
	/// Cancels any in-flight prompt by triggering its linked CancellationTokenSource.
	/// Also unblocks any pending <c>session/request_permission</c> round-trip and synthesises
	/// terminal <see cref="ToolCallProgressUpdate"/> notifications for every tool call
	/// currently tracked as in-flight, so editor UIs don't display tool calls as
	/// running-forever after a cancel. Late tool-result callbacks
	/// (e.g. bash subprocess exiting after the SIGTERM) are filtered out by
	/// <see cref="HandleToolCallComplete"/> via <see cref="_cancelled_tool_calls"/>.
	/// </summary>
	/// <remarks>
	/// Synchronous. The actual await for the prompt task lives in the host's
	/// dispatcher — the session layer never needs to wait for the cancellation to settle,
	/// since <see cref="RunPromptAsync"/> observes the cancel and returns a cancelled result.
	/// </remarks>
	public bool Cancel()
	{
		CancellationTokenSource? cts = _current_prompt_cts;
		// Returns false when no prompt is running or a cancel was already requested, so repeated
		// cancels send no duplicate cancelled updates.
		if (cts is null || cts.IsCancellationRequested)
		{
			return false;
		}

		// Finalise every in-flight tool call as cancelled. Without this, editor UIs
		// (Zed's agent panel, VS Code's Copilot chat) display tool calls as "running"
		// indefinitely after a cancel. Done first, so these updates go out before the
		// turn's cancelled reply.
		FinaliseInFlightToolCallsAsCancelled();

		// The turn's token goes before the permission waits: a wait unblocked first runs on at
		// once and hands the loop a denial it carries on from, so the turn would end as end_turn.
		try
		{
			cts.Cancel();
		}
		catch (ObjectDisposedException)
		{
			return false;
		}

		// Unblock any in-flight RequestPermissionAsync — otherwise the prompt task
		// would remain parked on editor-side JSON-RPC.
		CancelPendingPermissionWaits();
		return true;
	}

	/// <summary>
	/// Cancels every tool call's pending RequestPermissionAsync linkedCts so any prompt task
	/// blocked on the editor RPC unwinds immediately on session/cancel instead of waiting for
	/// the editor to time out the JSON-RPC call.
	/// </summary>
	private void CancelPendingPermissionWaits()
	{
		// Entries are only cancelled here, not removed. Each waiting frame removes its own entry
		// via RemovePermissionWait.
		foreach (KeyValuePair<string, CancellationTokenSource> kv in _pending_permission_cts)
		{
			try
			{
				kv.Value.Cancel();
			}
			catch (ObjectDisposedException)
			{
				// The owning RequestPermissionAsync frame is already unwinding through the
				// finally that calls RemovePermissionWait — nothing to do here.
			}
		}
	}

	/// <summary>
	/// Creates a cancellation source linked to <paramref name="outer"/> for a pending
	/// permission request and tracks it so <see cref="Cancel"/> can abort the wait.
	/// </summary>
	internal CancellationTokenSource RegisterPermissionWait(string tool_call_id, CancellationToken outer)
	{
		CancellationTokenSource linked_cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
		// A second wait for the same id overwrites the earlier source in this map.
		_pending_permission_cts[tool_call_id] = linked_cts;
		return linked_cts;
	}

	/// <summary>
	/// Stops tracking the permission wait registered for <paramref name="tool_call_id"/>.
	/// </summary>
	internal void RemovePermissionWait(string tool_call_id)
	{
		_pending_permission_cts.TryRemove(tool_call_id, out _);
	}

	/// <summary>
	/// Emits a synthetic <c>ToolCallProgressUpdate</c> with <c>status=cancelled</c> for
	/// every tool call currently tracked as in-flight, marks each as suppressed so the
	/// actual tool result (when it eventually arrives) won't double-fire, and clears the
	/// in-flight map. Called from <see cref="Cancel"/> and from the cancelled path of
	/// <see cref="RunPromptAsync"/>.
	/// </summary>
	private void FinaliseInFlightToolCallsAsCancelled()
	{
		foreach (KeyValuePair<string, ToolCallStartUpdate> entry in _in_flight_tool_calls)
		{
			string tool_call_id = entry.Key;
			// The id is marked before its update is sent, so a result arriving concurrently is
			// already suppressed.
			_cancelled_tool_calls[tool_call_id] = 0;

			SendUpdate(new ToolCallProgressUpdate(
				ToolCallId: tool_call_id,
				Status: "cancelled"));
		}

		// Clearing the map means a second pass would send nothing more.
		_in_flight_tool_calls.Clear();
	}

	private void HandleStreamingText(string text)
	{
		lock (_lock)
		{
			_text_buffer.Append(text);
		}
	}

	private void HandleStreamingThought(string text)
	{
		lock (_lock)
		{
			_thought_buffer.Append(text);
		}
	}

	private void FlushBuffers()
	{
		using var flush_scope = _flush_lock.EnterScope();
		string? thought_text;
		string? message_text;

		lock (_lock)
		{
			// Buffers are copied and cleared under the lock, and the lock is released before
			// sending. Appends from the streaming handlers are then never blocked by notification
			// sends.
			message_text = _text_buffer.Length > 0 ? _text_buffer.ToString() : null;
			_text_buffer.Clear();

			thought_text = _thought_buffer.Length > 0 ? _thought_buffer.ToString() : null;
			_thought_buffer.Clear();
		}

		if (thought_text is not null)
		{
			// A thought chunk is sent before a message chunk from the same flush. The id is reused
			// across flushes until a tool call or a full agent message resets it.
			_current_agent_thought_id ??= Guid.NewGuid().ToString();
			SendUpdate(new AgentThoughtChunkUpdate(
				new TextContentBlock(thought_text),
				_current_agent_thought_id));
		}

		if (message_text is not null)
		{
			_current_agent_message_id ??= Guid.NewGuid().ToString();
			SendUpdate(new AgentMessageChunkUpdate(
				new TextContentBlock(message_text),
				_current_agent_message_id));
		}
	}

	private void HandleToolCallStart(string tool_call_id, string tool_name, string input)
	{
		// Pending text is flushed before the tool card is sent so the editor shows it in order.
		// Both ids are then cleared, and text after the tool call starts a new message and
		// thought.
		FlushBuffers();
		_current_agent_message_id = null;
		_current_agent_thought_id = null;

		// Rich UI metadata — kind classification, derived title, file-location list,
		// raw input passthrough — lets editors render useful tool-call cards (Read icon,
		// file path, "Read foo.cs (line 42)"). All derived locally from the tool name +
		// raw input JSON; no per-tool wiring required, so MCP tools and ad-hoc tools
		// benefit automatically.
		JsonElement? parsed_input = TryParseJson(input);
		ToolCallLocation[]? locations = ExtractLocations(tool_name, parsed_input);
		ToolCallStartUpdate start = new(
			ToolCallId: tool_call_id,
			Title: BuildTitle(tool_name, parsed_input),
			Kind: AcpToolKindMap.ForToolName(tool_name),
			Status: "pending",
			Content: null,
			Locations: locations,
			RawInput: parsed_input);

		// Track so we can publish a `cancelled` terminal status if the user fires
		// session/cancel before the tool result lands; otherwise the editor's tool-call
		// card would hang indefinitely after the prompt has been cancelled.
		_in_flight_tool_calls[tool_call_id] = start;

		SendUpdate(start);
	}

	private void HandleToolCallExecuting(string tool_call_id)
	{
		// Flips the editor's tool-call card from "pending" (creation broadcast in
		// HandleToolCallStart) to "in_progress". Without this, ACP-client UIs stay on
		// the pending status indefinitely.
		// Empty Content keeps this purely a status flip; the final Completed broadcast
		// supplies the rendered diff / file content.
		ToolCallProgressUpdate progress = new(
			ToolCallId: tool_call_id,
			Status: "in_progress");

		SendUpdate(progress);
	}

	internal void HandleToolCallComplete(string tool_call_id, string tool_name, ToolResult result)
	{
		// Drop the start-time tracking entry and check whether cancel got there first.
		// If the cancel already synthesised a terminal update for this id, suppress ours.
		_in_flight_tool_calls.TryRemove(tool_call_id, out _);
		if (_cancelled_tool_calls.ContainsKey(tool_call_id))
		{
			return;
		}

		ToolCallContent[] content_blocks = BuildResultContent(tool_name, result);
		ToolCallLocation[]? locations = result.FilePath is not null
			? [new ToolCallLocation(result.FilePath)]
			: null;

		ToolCallProgressUpdate progress = new(
			ToolCallId: tool_call_id,
			Status: result.IsError ? "failed" : "completed",
			Content: content_blocks,
			Locations: locations,
			RawOutput: result.StructuredOutput);

		SendUpdate(progress);

		// Flip the session's permission mode when an EnterPlanMode / ExitPlanMode tool
		// call resolves, so subsequent permission-gate decisions and the editor see the
		// just-chosen mode, and emit an ACP Plan notification when a
		// TaskCreate/Update/List tool call resolves.
		if (tool_name == "EnterPlanMode")
		{
			// SetMode updates the loop and the tool context synchronously. Only the config
			// broadcast runs in the background.
			SetMode(PermissionMode.Plan);
		}
		else if (tool_name == "ExitPlanMode")
		{
			SetMode(PermissionMode.Default);
		}
		else if (tool_name == "TaskCreate" || tool_name == "TaskUpdate" || tool_name == "TaskList")
		{
			EmitPlanSnapshot();
		}
	}

	/// <summary>Builds per-tool ACP content blocks. When the tool mutated a file we emit
	/// a structured <see cref="DiffToolCallContent"/> (Diff kind) so the editor renders
	/// an inline accept/reject row; otherwise we fall back to a plain
	/// <see cref="ContentToolCallContent"/> text block with the tool's textual result.</summary>
	private static ToolCallContent[] BuildResultContent(string tool_name, ToolResult result)
	{
		// Diff applies when the tool wrote a file the editor can show a before/after on.
		// Bash, Glob, etc. don't populate FilePath/NewText so they keep the text fallback.
		bool has_diff = result.FilePath is not null && result.NewText is not null
			&& tool_name is "Edit" or "Write" or "ApplyPatch" or "NotebookEdit" or "RenameReplace";
		if (has_diff)
		{
			return new ToolCallContent[]
			{
				new DiffToolCallContent(
					Path: result.FilePath!,
					OldText: result.OldText,
					NewText: result.NewText!,
					Deleted: result.IsDelete ? true : null),
			};
		}

		// Read tool returning a file path — wrap the body in an ACP EmbeddedResource so
		// editors with native resource support (Zed, JetBrains) can render it as a clickable
		// file tile with proper language highlighting. Editors without resource support
		// still fall back to plain text via the spec's downgrade rule (we emit the text
		// field too) so the body shows up either way.
		if (tool_name == "Read" && result.FilePath is not null && !result.IsError)
		{
			string uri = PathToFileUri(result.FilePath);
			return new ToolCallContent[]
			{
				new ContentToolCallContent(new EmbeddedResourceContentBlock(
					new EmbeddedResource(uri, MimeType: "text/plain", Text: result.Content))),
			};
		}

		return new ToolCallContent[] { new ContentToolCallContent(new TextContentBlock(result.Content)) };
	}

	/// <summary>Converts an absolute local path to a <c>file://</c> URI via the framework's
	/// URI parser. When the path isn't parseable as an absolute URI, falls back to
	/// prefixing <c>file://</c> onto the path with backslashes turned into forward
	/// slashes.</summary>
	private static string PathToFileUri(string absolute_path)
	{
		try
		{
			Uri uri = new(absolute_path);
			return uri.AbsoluteUri;
		}
		catch (UriFormatException)
		{
			// Reached for input such as a relative path that Uri rejects. Backslashes become
			// forward slashes in the fallback.
			return "file://" + absolute_path.Replace('\\', '/');
		}
	}

	private void EmitPlanSnapshot()
	{
		PlanEntry[] entries = TaskStore.Tasks.Values
			.Select(t => new PlanEntry(
				Content: string.IsNullOrWhiteSpace(t.Description) ? t.Subject : t.Subject + " — " + t.Description,
				Priority: t.Priority,
				Status: t.Status))
			.ToArray();
		SendUpdate(new PlanUpdate(entries));
	}

	private void HandleAgentMessage(string message)
	{
		FlushBuffers();
		// A complete agent message always gets a fresh id of its own. Clearing the current ids
		// afterwards starts any following streamed text as a separate message.
		string message_id = Guid.NewGuid().ToString();
		SendUpdate(new AgentMessageChunkUpdate(
			new TextContentBlock(message),
			message_id));
		_current_agent_message_id = null;
		_current_agent_thought_id = null;
	}

	private void SendUpdate(SessionUpdate update)
	{
		// The send_notification callback enqueues to the dispatch queue and returns
		// immediately — no await needed.  Wrap in try/catch to absorb any unexpected
		// exception so a single failed send never tears down the agent loop.
		try
		{
			// One failing send is logged and swallowed, so the streaming or tool handler that
			// called it keeps running.
			_send_notification(new SessionUpdateParams(_session_id, update));
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to enqueue session update notification");
		}
	}

	private void EmitUpdatedAtNotice()
	{
		// ACP has no first-class session activity field, so emit a session_info_update
		// carrying updated_at only; editors can use it to sort by last activity.
		SessionInfoUpdate update = new(
			Title: null,
			UpdatedAt: DateTimeOffset.UtcNow.ToString("o"));
		SendUpdate(update);
	}

	private async Task TryDeriveAndEmitTitleAsync(CancellationToken cancellation_token)
	{
		// A title is generated at most once per session, or never if one already existed at
		// construction. An empty or whitespace result leaves the flag unset, so the next turn
		// tries again.
		if (_title_emitted || _recap_service is null)
		{
			return;
		}

		try
		{
			string? title = await _recap_service.GenerateAsync(_agent_loop.Messages, cancellation_token);
			if (string.IsNullOrWhiteSpace(title))
			{
				return;
			}

			await _session_store.UpdateTitleAsync(_session_id, title, cancellation_token);
			string updated_at_iso = DateTimeOffset.UtcNow.ToString("o");
			SendUpdate(new SessionInfoUpdate(Title: title, UpdatedAt: updated_at_iso));
			// The flag is set only after the store update and the notification succeed. A failed
			// attempt is retried after a later turn.
			_title_emitted = true;
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Best-effort background derivation — title generation must not interfere
			// with the primary prompt result, but the failure should be visible in the
			// developer log stream (Zed log panel, VS Code output) so an editor that
			// never shows a sidebar title is diagnosable without a debugger attached.
			_logger.LogWarning(ex, "Title derivation failed for session {SessionId}", _session_id);
		}
	}

	private SessionUsage? SnapshotUsageAndEmit()
	{
		if (_cost_tracker is null)
		{
			return null;
		}

		// The latest request's input tokens measure how full the context is. The running total is
		// used only when no per-request figure has been recorded yet.
		long context_used = _cost_tracker.LastInputTokens > 0
			? _cost_tracker.LastInputTokens
			: _cost_tracker.TotalInputTokens;
		// The current model's window, else the configured one. With no known window size, the
		// window is reported as equal to the tokens used. For example, 12000 used gives 12000 / 12000.
		long context_window = CurrentModelInfo.ContextWindowTokens ?? (_context_window_tokens > 0 ? _context_window_tokens : context_used);
		double cost_usd = _cost_tracker.TotalCostUsd;
		// A zero cost is sent as no cost rather than as 0 USD.
		UsageCost? usage_cost = cost_usd > 0d ? new UsageCost(cost_usd, "USD") : null;

		SendUpdate(new UsageUpdate(context_used, context_window, usage_cost));

		long total_input = _cost_tracker.TotalInputTokens;
		long total_output = _cost_tracker.TotalOutputTokens;
		// The prompt result carries cumulative totals, while the usage update above carries the
		// current context figure. Thought and cache counts are not tracked here.
		return new SessionUsage(
			TotalTokens: total_input + total_output,
			InputTokens: total_input,
			OutputTokens: total_output,
			ThoughtTokens: null,
			CachedReadTokens: null,
			CachedWriteTokens: null);
	}

	private static string MapStopReason(AgentStopReason reason) =>
		reason switch
		{
			AgentStopReason.MaxTokens => "max_tokens",
			AgentStopReason.MaxTurnRequests => "max_turn_requests",
			AgentStopReason.Refusal => "refusal",
			AgentStopReason.Cancelled => "cancelled",
			AgentStopReason.NoModelConfigured => "refusal",
			_ => "end_turn",
		};

	/// <summary>
	/// Synthesises a stable per-tool-call <see cref="ToolCallStartUpdate.Title"/> from the
	/// tool name and its raw JSON input. Editors use the title as the persistent label of
	/// the compact tool-call card; surfacing tool-specific subject info (file path,
	/// pattern, URL) lets a hands-on user follow the agent's reasoning at a glance without
	/// expanding each card. Falls back to the bare tool name when the input shape is
	/// unrecognised or the per-tool field is missing.
	/// </summary>
	internal static string BuildTitle(string tool_name, JsonElement? raw_input)
	{
		// MCP-prefixed tools (`mcp__server__tool` after sanitization) surface as
		// "MCP server: tool" so editors can group / filter MCP-originated calls
		// independently of built-in tools. Underscores in the tool part are shown as spaces.
		if (tool_name.StartsWith("mcp__", StringComparison.Ordinal))
		{
			const int prefix_len = 5; // "mcp__".Length
			string remainder = tool_name[prefix_len..];
			int sep = remainder.IndexOf("__", StringComparison.Ordinal);
			// sep > 0 needs a non-empty server part, and sep + 2 < Length needs a non-empty tool
			// part. Other shapes fall through to the normal title rules. Example:
			// "mcp__files__read_dir" becomes "MCP files: read dir".
			if (sep > 0 && sep + 2 < remainder.Length)
			{
				string server = remainder[..sep];
				string inner = remainder[(sep + 2)..].Replace('_', ' ');
				return $"MCP {server}: {inner}";
			}
		}

		// Only JSON objects are inspected. Arrays, scalars and unparsable input fall back to the
		// bare tool name.
		if (raw_input is not { ValueKind: JsonValueKind.Object } input)
		{
			return tool_name;
		}

		switch (tool_name)
		{
			case "Read":
			case "Edit":
			case "Write":
			case "NotebookEdit":
				if (input.TryGetProperty("file_path", out JsonElement fp)
					&& fp.GetString() is { Length: > 0 } fp_str)
				{
					return $"{tool_name} {Path.GetFileName(fp_str)}";
				}
				break;

			case "LS":
				if (input.TryGetProperty("path", out JsonElement lp)
					&& lp.GetString() is { Length: > 0 } lp_str)
				{
					// A trailing slash is trimmed first. Otherwise GetFileName of "src/app/" would
					// return an empty name.
					return $"LS {Path.GetFileName(lp_str.TrimEnd('/'))}";
				}
				break;

			case "Glob":
				if (input.TryGetProperty("pattern", out JsonElement gp)
					&& gp.GetString() is { } gp_str)
				{
					return $"Glob {gp_str}";
				}
				break;

			case "Grep":
				if (input.TryGetProperty("pattern", out JsonElement qp)
					&& qp.GetString() is { } qp_str)
				{
					return $"Grep \"{Truncate(qp_str, 32)}\"";
				}
				break;

			case "Bash":
				if (input.TryGetProperty("command", out JsonElement cp)
					&& cp.GetString() is { } cp_str)
				{
					return $"Bash: {Truncate(cp_str, 48)}";
				}
				break;

			case "WebFetch":
				if (input.TryGetProperty("url", out JsonElement up)
					&& up.GetString() is { } up_str)
				{
					return $"Fetch {Truncate(up_str, 48)}";
				}
				break;

			case "WebSearch":
				if (input.TryGetProperty("query", out JsonElement sq)
					&& sq.GetString() is { } sq_str)
				{
					return $"Search \"{Truncate(sq_str, 32)}\"";
				}
				break;

			case "ApplyPatch":
				return "Apply patch";

			case "Agent":
				if (input.TryGetProperty("subagent_type", out JsonElement ap)
					&& ap.GetString() is { } ap_str)
				{
					return $"Agent: {ap_str}";
				}
				break;
		}

		return tool_name;
	}

	/// <summary>
	/// Extracts the file-system locations a tool reads or writes, so the editor can
	/// surface "jump to source" affordances. Returns <c>null</c> for tools that don't
	/// touch local files (Bash, WebFetch, Glob, etc.) — the editor should hide its path
	/// link UI in that case rather than rendering an empty list.
	/// </summary>
	internal static ToolCallLocation[]? ExtractLocations(string tool_name, JsonElement? raw_input)
	{
		if (raw_input is not { ValueKind: JsonValueKind.Object } input)
		{
			return null;
		}

		switch (tool_name)
		{
			case "Read":
			case "Edit":
			case "Write":
			case "NotebookEdit":
				if (input.TryGetProperty("file_path", out JsonElement fp)
					&& fp.GetString() is { Length: > 0 } fp_str)
				{
					int? line = null;
					// XML-mode calls give the offset as a string, function calls as a number.
					if (input.TryGetProperty("offset", out JsonElement off)
						&& int.TryParse(off.ToString(), out int off_line)
						&& off_line > 0)
					{
						// Read tool uses 0-based internal offset; ACP wants 1-based line numbers.
						line = off_line + 1;
					}

					return new[] { new ToolCallLocation(fp_str, line) };
				}
				break;

			case "LS":
				if (input.TryGetProperty("path", out JsonElement lp)
					&& lp.GetString() is { Length: > 0 } lp_str)
				{
					return new[] { new ToolCallLocation(lp_str) };
				}
				break;
		}

		return null;
	}

	private static string Truncate(string value, int max) =>
		value.Length <= max ? value : value[..(max - 1)] + "…";

	/// <summary>
	/// Tries to parse <paramref name="input"/> as a JSON document and clone the root
	/// element so the JsonDocument can be disposed without invalidating the returned
	/// reference. Returns <c>null</c> for empty / non-JSON input — callers should treat
	/// that as "no rich metadata available" and emit the bare tool name as title.
	/// </summary>
	private static JsonElement? TryParseJson(string input)
	{
		// Null and empty input are treated as "no metadata" without attempting a parse.
		if (string.IsNullOrEmpty(input))
		{
			return null;
		}

		try
		{
			using JsonDocument doc = JsonDocument.Parse(input);
			// Clone is required because the document is disposed when this scope ends. An element
			// taken from it directly would become unusable.
			return doc.RootElement.Clone();
		}
		catch (JsonException)
		{
			return null;
		}
	}

	public async ValueTask DisposeAsync()
	{
		// Handlers are detached first so no late loop event reaches this session during teardown.
		_agent_loop.OnStreamingText -= HandleStreamingText;
		_agent_loop.OnStreamingThought -= HandleStreamingThought;
		_agent_loop.OnToolCallStart -= HandleToolCallStart;
		_agent_loop.OnToolCallExecuting -= HandleToolCallExecuting;
		_agent_loop.OnToolCallComplete -= HandleToolCallComplete;
		_agent_loop.OnAgentMessage -= HandleAgentMessage;

		if (_flush_timer is not null)
		{
			await _flush_timer.DisposeAsync();
		}

		// Cancel releases permission waits and finalises tool calls before the loop itself is
		// disposed.
		Cancel();
		_agent_loop.Dispose();
	}
}
