using System.Collections.Concurrent;
using System.Threading.Channels;
using CliWrap;
using CliWrap.Buffered;
using CyvaZa.Core.Agent;
using CyvaZa.Core.Config;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;
using CyvaZa.Core.Providers.Catalog;
using CyvaZa.Core.Providers.Middleware;
using CyvaZa.Core.Session;
using CyvaZa.Core.SubAgents;
using CyvaZa.Core.Tools;
using CyvaZa.Tui.Attachments;
using CyvaZa.Tui.Clipboard;
using CyvaZa.Tui.Completion;
using CyvaZa.Tui.Commands;
using CyvaZa.Tui.Dispatch;
using CyvaZa.Tui.Input;
using CyvaZa.Tui.Layout;
using CyvaZa.Tui.Modal;
using CyvaZa.Tui.Modal.Primitives;
using CyvaZa.Tui.Notifications;
using CyvaZa.Tui.Rendering;
using CyvaZa.Tui.Status;
using CyvaZa.Tui.Voice;
using CyvaZa.Voice;
using CyvaZa.Voice.Client;
using CyvaZa.Voice.Stt;
using CyvaZa.Voice.Tts;
using Microsoft.Extensions.AI;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui;

public sealed class SpectreApp : IDisposable, IAttachmentRefreshSink
{
    // Spectre caches LiveDisplay renders. Setting the renderer's text isn't
    // enough to motivate a redraw. Mark the request as dirty; the input
    // loop's refresh tick picks it up on the next iteration and triggers
    // the refresh so the new attachment chip shows up without a keystroke.
    void IAttachmentRefreshSink.RequestRefresh() =>
        Interlocked.Exchange(ref _state.RefreshRequestedFlag, 1);

    private readonly AgentLoop _agent_loop;
    private readonly IToolContext _tool_context;
    private readonly ISessionStore? _session_store;
    private readonly ChatRenderer _renderer = new();
    private readonly PromptHistory _history = new();
    /// <summary>
    /// There is one reader, the dispatcher, and one writer, the input loop.
    /// </summary>
    private readonly Channel<QueuedInput> _submitted_inputs = Channel.CreateUnbounded<QueuedInput>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = true
    });
    private readonly CostTrackingChatClient? _cost_tracker;
    private readonly StatusBar _status_bar = new();
    private readonly CyvaZaConfig? _config;
    private readonly IProviderModelCatalog? _model_catalog;
    private readonly IChatClientHolder? _chat_client_holder;
    private readonly IChatClientFactory? _client_factory;

    /// <summary>Fired after each agent turn completes so the session can be persisted.</summary>
    public event Func<Task>? OnSessionSave;

    /// <summary>Fired after each agent turn to request a recap; a non-null result is rendered.</summary>
    public event Func<Task<string?>>? OnRecapRequested;

    /// <summary>The current session ID (changes on /resume <id>).</summary>
    public string CurrentSessionId => _session_id;

    /// <summary>Called before RunAsync to replay restored conversation messages through the renderer.</summary>
    public void SetRestoredMessages(IReadOnlyList<ChatMessage> messages) => _restored_messages = messages;
    private string _model;
    private string _session_id;
    private readonly InputFocusOwner _focus_owner = new();
    private readonly AgentRunController _agent_run;
    private readonly ModalCoordinator _modal_coordinator;
    private readonly SlashActionRegistry _slash_actions = new();
    private readonly SpectreAppState _state = new();

    private readonly SttEngine? _stt_engine;
    private readonly TtsEngine? _tts_engine;
    private readonly VoiceState? _voice_state;
    private readonly VoiceDaemonClient? _voice_client;
    /// <summary>
    /// The bound of 16 caps how many transcripts can be waiting. The loop drains them every tick
    /// and only the last one stays in the editor.
    /// </summary>
    private readonly Channel<string> _voice_text_channel = Channel.CreateBounded<string>(16);
    private readonly AgentEventBridge _event_bridge;
    private readonly VoiceEventBridge _voice_bridge;
    private AttachmentManager _attachments;
    private int _queued_count;
    private PromptEditor _editor = null!;
    private InputCommandRouter _input_router = null!;
    private CombinedCompletionHandler _completion_handler = null!;
    private LiveScrollbackSink? _sink;
    private Task? _agent_task;
    private PermissionMode _current_mode;
    private StatusController _status;
    private IReadOnlyList<ChatMessage>? _restored_messages;
    private INotificationCenter? _notifications;

    public SpectreApp(AgentLoop agent_loop, IToolContext tool_context, string model, string session_id,
        PermissionMode initial_mode, SubAgentRunner? sub_agent_runner = null,
        ISessionStore? session_store = null, IChatClient? chat_client = null,
        SttEngine? stt_engine = null, TtsEngine? tts_engine = null, VoiceState? voice_state = null, VoiceDaemonClient? voice_client = null,
        CyvaZaConfig? config = null,
        IProviderModelCatalog? model_catalog = null, IChatClientHolder? chat_client_holder = null,
        IChatClientFactory? client_factory = null)
    {
        // Both controllers share one focus owner, so the agent run and the modals cannot both hold
        // input focus.
        _agent_run = new AgentRunController(_focus_owner);
        _modal_coordinator = new ModalCoordinator(_focus_owner);
        _agent_loop = agent_loop;
        _tool_context = tool_context;
        _session_store = session_store;
        _config = config;
        _model_catalog = model_catalog;
        _chat_client_holder = chat_client_holder;
        _client_factory = client_factory;
        // The cost tracker is looked up inside the given client once. When no client is given,
        // cost tracking stays off for the whole app.
        _cost_tracker = chat_client is not null ? CostTrackingChatClient.FindIn(chat_client) : null;
        _status = new StatusController(_agent_loop, _cost_tracker);
        _model = model;
        _attachments = new AttachmentManager(
            ClipboardImageReaderFactory.Create(),
            _renderer,
            this,
            _model,
            () => _tool_context.WorkingDirectory);
        _session_id = session_id;
        _history.SessionId = session_id;
        // Through ApplyMode so a plan-mode start also hides the mutating tools from the model.
        ApplyMode(initial_mode);

        _stt_engine = stt_engine;
        _tts_engine = tts_engine;
        _voice_state = voice_state;
        _voice_client = voice_client;
        _event_bridge = new AgentEventBridge(_renderer, _agent_loop, sub_agent_runner);
        // Status is refreshed after every turn from the loop's own event, independent of this
        // class's save and recap hooks.
        _agent_loop.OnTurnComplete += _status.Refresh;
        // EnterPlanMode and ExitPlanMode leave the switch to the surface, as AcpSession does.
        _agent_loop.OnToolCallComplete += (_, tool_name, result) =>
        {
            if (result.IsError) return;
            if (tool_name == "EnterPlanMode") ApplyMode(PermissionMode.Plan);
            else if (tool_name == "ExitPlanMode") ApplyMode(PermissionMode.Default);
        };
        if (_chat_client_holder is not null)
        {
            _status.WatchHolder(_chat_client_holder);
            _attachments.WatchHolder(_chat_client_holder);
        }

        _voice_bridge = new VoiceEventBridge(_stt_engine, _tts_engine, _voice_state, _voice_client, _agent_loop, _voice_text_channel, _state);

        // Wire interactive tool capabilities if context supports it
        if (tool_context is TuiToolContext tui_context)
        {
            // These callbacks are only wired when the tool context is the TUI type. Other contexts
            // get no permission or ask-user prompts from here.
            tui_context.OnPermissionRequest = HandlePermissionRequestAsync;
            tui_context.OnAskUser = HandleAskUserAsync;
            tui_context.OnProgress = (message) => _renderer.WriteSystemMessage(message);
        }

        // Slash actions are registered last because the handlers use fields set above.
        RegisterSlashActions();
    }

    /// <summary>
    /// Bootstrap the per-command table. Exact-name commands map directly;
    /// commands whose suffix depends on user input go through a prefix
    /// matcher. Adding a new slash command needs only an entry here.
    /// </summary>
    private void RegisterSlashActions()
    {
        _slash_actions.Register("cost", _ =>
        {
            _status.Refresh();
            // Refresh runs first so the snapshot reflects the latest turn.
            StatusSnapshot snapshot = _status.Current;
            if (_status.HasCostTracker)
            {
                long billed_input = _status.TotalInputTokens;
                long billed_output = _status.TotalOutputTokens;
                _renderer.WriteSystemMessage($"  Cost: {snapshot.CostText}");
                _renderer.WriteSystemMessage($"  Billed input:  {billed_input:N0} tokens");
                _renderer.WriteSystemMessage($"  Billed output: {billed_output:N0} tokens");
                _renderer.WriteSystemMessage($"  Billed total:  {billed_input + billed_output:N0} tokens");
                _renderer.WriteSystemMessage($"  Current context: {_status.LastContextTokens:N0} tokens");
            }
            else
            {
                // Without a tracker, only the estimated context size is shown.
                _renderer.WriteSystemMessage($"  Cost tracking not available (no provider connected).");
                _renderer.WriteSystemMessage($"  Estimated context: {snapshot.TokenText}");
            }
            return Task.CompletedTask;
        });

        // /compact runs the loop's own compaction now; the loop reports the message counts, this
        // adds the estimated tokens before and after.
        _slash_actions.Register("compact", async _ =>
        {
            var compacted = await _agent_loop.CompactNowAsync(_agent_run.CurrentToken).ConfigureAwait(false);
            _renderer.WriteSystemMessage(compacted is { } c
                ? $"  Context: ~{c.TokensBefore:N0} → ~{c.TokensAfter:N0} tokens."
                : "  Nothing to compact: no model configured.");
            _status.Refresh();
        });

        _slash_actions.Register("context", _ =>
        {
            _status.Refresh();
            StatusSnapshot snapshot = _status.Current;
            _renderer.WriteSystemMessage($"  Messages: {_agent_loop.Messages.Count}");
            _renderer.WriteSystemMessage($"  Context size: {snapshot.TokenText}");
            _renderer.WriteSystemMessage($"  Session cost: {snapshot.CostText}");
            return Task.CompletedTask;
        });

        _slash_actions.Register("model", async _ =>
        {
            await ShowModelPickerAsync().ConfigureAwait(false);
        });
        _slash_actions.Register("models", async _ =>
        {
            await ShowModelsManagerAsync().ConfigureAwait(false);
        });
        _slash_actions.Register("providers", async _ =>
        {
            await ShowProvidersManagerAsync().ConfigureAwait(false);
        });

        _slash_actions.Register("sessions", async _ =>
        {
            await ShowSessionListAsync().ConfigureAwait(false);
        });

        _slash_actions.Register("resume-pick", async ct =>
        {
            await ShowSessionPickerAsync(ct).ConfigureAwait(false);
        });

        _slash_actions.Register("voice", _ =>
        {
            HandleInputAction(new InputCommand(InputAction.VoiceToggle));
            return Task.CompletedTask;
        });

        _slash_actions.Register("tts", _ =>
        {
            HandleInputAction(new InputCommand(InputAction.TtsToggle));
            return Task.CompletedTask;
        });

        _slash_actions.RegisterPrefix("resume:", async (suffix, _) =>
        {
            await ResumeSessionAsync(suffix).ConfigureAwait(false);
        });

        _slash_actions.RegisterPrefix("attach:", (suffix, _) =>
        {
            _attachments.AttachFromPath(suffix);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Main loop: drive a <see cref="Spectre.Console.LiveDisplay"/>'s
    /// Refresh API directly, reading stdin keystrokes at a 33 ms tick.
    /// The agent dispatcher runs in a separate Task so streaming
    /// doesn't block input.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellation_token)
    {
        _completion_handler = new CombinedCompletionHandler(_tool_context.WorkingDirectory);
        // The editor and router are built here, not in the constructor, so the completion handler
        // uses the working directory as it is when the run starts.
        _editor = new PromptEditor(_history, _completion_handler.Handle, "Ask anything", 6);
        _input_router = new InputCommandRouter(_editor);
        _renderer.TerminalHeight = SafeWindowHeight();

        // Disable SIGINT so Ctrl+C comes through as a key event we
        // can route to "cancel current option" rather than killing
        // the process. Restore not strictly necessary (we're about
        // to exit) but matches polite cleanup.
        System.Console.TreatControlCAsInput = true;

        // Enable bracketed paste.
        using var paste_session = BracketedPasteSession.Enable();

        try
        {
            // AutoClear removes the live input area on exit, leaving only the scrollback rows on
            // screen.
            await AnsiConsole.Live(BuildInputLayout())
                .Overflow(VerticalOverflow.Ellipsis)
                .Cropping(VerticalOverflowCropping.Bottom)
                .AutoClear(true)
                .StartAsync(async ctx => await RunInsideLiveAsync(ctx, cancellation_token));
        }
        finally
        {
            // Ctrl+C goes back to being a signal even when the Live display throws.
            System.Console.TreatControlCAsInput = false;
        }
    }

    private async Task RunInsideLiveAsync(LiveDisplayContext ctx, CancellationToken cancellation_token)
    {
        // The sink takes the layout builder itself, not a built layout, so each refresh rebuilds
        // the input area from current state.
        _sink = new LiveScrollbackSink(ctx, BuildInputLayout);
        _renderer.AttachSink(_sink);
        _notifications = new NotificationCenter(_sink);

        // The welcome is written after the sink is attached, so it lands in scrollback above the
        // live input area.
        await WriteWelcomeAsync(cancellation_token);

        // Dispatcher runs as its own Task so the input loop never blocks
        // on streaming / tool execution.
        Task dispatcher = Task.Run(() => RunDispatcherAsync(cancellation_token));

        try
        {
            await RunInputLoopAsync(cancellation_token).ConfigureAwait(false);
        }
        finally
        {
            // Completing the writer lets WaitToReadAsync return false, so the dispatcher drains
            // out. The current run is cancelled so the awaited dispatcher is not left blocked on a
            // stream.
            _submitted_inputs.Writer.TryComplete();
            _agent_run.CancelCurrentRun();
            // Exceptions from the dispatcher are ignored here so they cannot mask whatever ended
            // the input loop.
            try { await dispatcher.ConfigureAwait(false); } catch { }
        }
    }

    public void Dispose()
    {
        // The holders are unwatched first so no callback reaches the other parts while they are
        // being disposed.
        _status.UnwatchHolder();
        _attachments.UnwatchHolder();
        _voice_bridge.Dispose();
        _agent_run.Dispose();
        _agent_loop.Dispose();
    }

    /// <summary>
    /// Key + tick loop: drains voice-transcribed text, refreshes the live
    /// display when needed and feeds keystrokes through the
    /// bracketed-paste decoder.
    /// </summary>
    private async Task RunInputLoopAsync(CancellationToken cancellation_token)
    {
        var decoder = new BracketedPasteDecoder();
        bool needs_refresh = true;

        // Runs every iteration (~33 ms). The only await is the explicit
        // Task.Delay at the bottom, which is the intentional tick that
        // keeps CPU usage low between events.
        while (!_agent_run.ShouldExit && !cancellation_token.IsCancellationRequested)
        {
            _renderer.TerminalHeight = SafeWindowHeight();

            // Drain any voice-transcribed text into the editor so the user
            // can read what was heard and edit before pressing Enter.
            while (_voice_text_channel.Reader.TryRead(out string? voice_text))
            {
                // Each transcript replaces the editor text instead of appending to it. If several
                // arrive in one tick, only the last one is left in the editor.
                _editor.SetText(voice_text);
                if (_chat_client_holder is { Current: null })
                    _renderer.WriteSystemMessage("  Voice input loaded into editor. Run /model to choose a model before submitting.");
                needs_refresh = true;
            }
            // Voice-side code paths request a redraw through the state
            // flag instead of refreshing the live display themselves.
            if (Interlocked.Exchange(ref _state.RefreshRequestedFlag, 0) != 0) needs_refresh = true;
            // The pending voice error is taken and cleared in one step, so each message is written
            // once even when background tasks set it concurrently.
            string? pending_voice_error = Interlocked.Exchange(ref _state.VoiceErrorMessage, null);
            if (pending_voice_error is not null)
            {
                _renderer.WriteSystemMessage(pending_voice_error);
                needs_refresh = true;
            }
            _notifications?.Tick();

            if (needs_refresh)
            {
                _sink!.RefreshLive();
                needs_refresh = false;
            }
            else if (_agent_run.IsRunning || _modal_coordinator.IsActive || (_voice_client?.Activity ?? _voice_state?.Activity) is not null and not VoiceActivity.Idle)
            {
                // Refresh every iteration while the agent is in
                // flight, OR a modal/picker is open, OR voice is
                // doing anything. Otherwise the input area, modal
                // body, and voice indicator only redraw on the next
                // keystroke and any spinners stall visibly.
                _sink!.RefreshLive();
            }

            // Drain key events. Funnel through the decoder so a
            // bracketed paste arrives as ONE Paste event instead of
            // Cancel → Insert("[200~") → Insert(content) → ...
            if (System.Console.KeyAvailable)
            {
                // The whole key backlog is drained before redrawing, so a fast paste or key repeat
                // costs one refresh instead of one per key.
                while (System.Console.KeyAvailable)
                {
                    ConsoleKeyInfo key = System.Console.ReadKey(intercept: true);
                    foreach (BracketedPasteDecoder.Event evt in decoder.Process(key))
                    {
                        DispatchDecoderEvent(evt);
                    }
                }
                needs_refresh = true;
                // Continue skips the 33 ms delay while keys keep arriving, which keeps typing
                // latency low. The decoder tick only runs on iterations that had no keys.
                continue;
            }

            // Tick the decoder so a bare Escape (which never sees a
            // following key) eventually fires after the hold-back window.
            foreach (BracketedPasteDecoder.Event evt in decoder.Tick(DateTime.UtcNow))
            {
                DispatchDecoderEvent(evt);
                needs_refresh = true;
            }

            // The delay takes the cancellation token, so shutdown throws
            // OperationCanceledException out of this loop and does not wait for the tick to
            // finish.
            await Task.Delay(33, cancellation_token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Translate a decoded keystroke / paste event into the right
    /// editor and modal handling. Pass-through keys go through the
    /// active modal first, then the standard <see cref="KeyBindings.Map"/>
    /// path. Paste events insert their text verbatim.
    /// </summary>
    private void DispatchDecoderEvent(BracketedPasteDecoder.Event evt)
    {
        switch (evt)
        {
            case BracketedPasteDecoder.Pass pass:
                // An open modal gets first claim on every key. Only keys it declines reach the
                // editor key map.
                if (!_modal_coordinator.TryRouteKey(pass.Key))
                    HandleInputAction(KeyBindings.Map(pass.Key, _editor.Popup.IsActive));
                break;

            case BracketedPasteDecoder.Flush flush:
                // Sequence was a false-alarm Escape (no bracket
                // suffix followed within hold-back). Replay each
                // key recursively through the same dispatch path
                // so the modal-or-Cancel routing stays correct.
                foreach (var held in flush.Keys)
                {
                    // Held keys are replayed as Pass events, so an Escape that turned out not to
                    // start a paste still reaches the modal or the Cancel path.
                    DispatchDecoderEvent(new BracketedPasteDecoder.Pass(held));
                }
                break;

            case BracketedPasteDecoder.Paste paste:
                // A paste is dropped while a modal is open, so it cannot land in the editor behind
                // the prompt.
                if (_modal_coordinator.IsActive)
                {
                    _notifications?.Warn("Paste ignored: respond to the prompt first.");
                    break;
                }
                _editor.DismissPopup();
                _editor.InsertText(paste.Text);
                break;
        }
    }

    /// <summary>
    /// Long-running consumer that pulls submitted inputs off the channel
    /// and runs them serially. Slash-commands and bash-prefix run inline;
    /// chat messages are merged with any subsequent user-side submissions
    /// queued during streaming, then passed to <see cref="RunAgentAsync"/>.
    /// Cancellation while reading from the channel exits cleanly.
    /// </summary>
    private async Task RunDispatcherAsync(CancellationToken cancellation_token)
    {
        try
        {
            while (await _submitted_inputs.Reader.WaitToReadAsync(cancellation_token).ConfigureAwait(false))
            {
                while (_submitted_inputs.Reader.TryRead(out QueuedInput input))
                {
                    // The counter mirrors the number of items in the channel. Every TryWrite pairs
                    // with an Increment, and every TryRead pairs with this Decrement.
                    Interlocked.Decrement(ref _queued_count);

                    // Wait for any in-flight agent run to finish before kicking off
                    // another — slash-commands and bash-prefix shouldn't race the
                    // active stream either.
                    var prior = _agent_task;
                    if (prior is not null && !prior.IsCompleted)
                    {
                        try { await _agent_task!.ConfigureAwait(false); }
                        catch { /* RunAgentAsync surfaces its own errors */ }
                    }

                    // Once exit has been requested, the remaining queued items are dropped instead
                    // of run.
                    if (_agent_run.ShouldExit) return;

                    try
                    {
                        // The prefix checks happen before the no-model gate, so slash commands
                        // such as /model still work when no model is configured.
                        if (input.Text.StartsWith('/'))
                        {
                            await HandleSlashCommandAsync(input.Text, cancellation_token).ConfigureAwait(false);
                            continue;
                        }
                        if (input.Text.StartsWith('!'))
                        {
                            await RunBashPrefixAsync(input.Text[1..].Trim(), cancellation_token).ConfigureAwait(false);
                            continue;
                        }

                        // With no active client, the prompt is echoed and discarded, not queued
                        // for later.
                        if (_chat_client_holder is { Current: null })
                        {
                            _renderer.WriteUserMessage(input.Text);
                            _renderer.WriteSystemMessage("  No model configured. Run /model to choose one before sending prompts.");
                            continue;
                        }

                        // Coalesce submissions that arrived while this one was waiting.
                        // Skip slash / bash prefix lines so they still run as commands.
                        QueuedInput merged = DrainAndMerge(input);

                        await RunAgentAsync(merged, cancellation_token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        _renderer.WriteErrorMessage($"Internal error: {ex.Message}");
                    }
                }
            }
        }
        catch (OperationCanceledException) { /* shutdown */ }
    }

    /// <summary>
    /// Pull any items already queued and merge them with the first item into
    /// one composite user message, joined with newlines. Stops at the first
    /// slash-command or bash-prefix item so those keep their semantics —
    /// they'll be picked up in the next loop iteration. Decrements the queue
    /// counter for each item pulled.
    /// </summary>
    private QueuedInput DrainAndMerge(QueuedInput first)
    {
        List<string>? rest = null;
        bool all_rendered = first.AlreadyRendered;
        // Items are looked at before they are taken, so a command stays at the head of the channel
        // and keeps its place ahead of anything submitted after it. Every item taken off the
        // channel decrements the counter.
        while (_submitted_inputs.Reader.TryPeek(out QueuedInput next))
        {
            if (next.Text.StartsWith('/') || next.Text.StartsWith('!'))
            {
                // Leave it in place; the dispatcher will pick it up next iteration.
                break;
            }
            _submitted_inputs.Reader.TryRead(out _);
            Interlocked.Decrement(ref _queued_count);
            (rest ??= []).Add(next.Text);
            all_rendered = all_rendered && next.AlreadyRendered;
        }
        // When nothing else was queued, the original input is returned unchanged.
        if (rest is null) return first;
        // Example: first "a" plus queued "b" and "c" becomes "a\nb\nc". AlreadyRendered stays true
        // only if every merged part was already echoed, so any part not shown yet causes the whole
        // merged text to be echoed once.
        return new QueuedInput($"{first.Text}\n{string.Join("\n", rest)}", all_rendered);
    }

    private static bool IsCtrlC(ConsoleKeyInfo key) =>
        key.Key == ConsoleKey.C && (key.Modifiers & ConsoleModifiers.Control) != 0;

    private void HandleInputAction(InputCommand cmd)
    {
        // The router gets the first chance at every command. The switch below only sees commands
        // it did not consume.
        if (_input_router.TryHandle(cmd))
            return;

        switch (cmd.Action)
        {
            case InputAction.Submit:
                string submitted = _editor.Submit();
                if (string.IsNullOrWhiteSpace(submitted)) return;
                // If a turn is already running, echo the message now and
                // mark it so the dispatcher won't render it again — the
                // dispatcher only echoes when idle, so the user otherwise
                // sees nothing until the current run finishes / is paused.
                bool queued_during_run = false;
                // The echo happens here only while a run is in flight. The flag tells
                // RunAgentAsync not to write the same row again.
                if (_agent_run.IsRunning)
                {
                    _renderer.WriteUserMessage(submitted);
                    _renderer.WriteSystemMessage("Queued — will run after the current response.");
                    queued_during_run = true;
                }
                _submitted_inputs.Writer.TryWrite(new QueuedInput(submitted, queued_during_run));
                Interlocked.Increment(ref _queued_count);
                break;

            case InputAction.Cancel:
                // If the voice daemon is doing anything, Esc means "stop
                // the listening/TTS cycle, stay connected". Bare Cancel
                // is still reachable while the daemon is Idle.
                if (_voice_client is not null && _voice_client.Activity is not VoiceActivity.Idle)
                {
                    VoiceActivity activity = _voice_client.Activity;
                    // While speech or a modal pause is active, only playback stops and the editor
                    // keeps its text. In any other busy state the listen cycle is stopped and the
                    // dictated text is cleared.
                    if (activity is VoiceActivity.Speaking or VoiceActivity.PausedForModal)
                        _voice_client.StopSpeaking();
                    else
                    {
                        _voice_client.CancelListening();
                        _editor.Clear();
                    }
                    break;
                }
                // Same intent for the legacy STT path: stop the
                // listen cycle early. Clear the editor too — orphaned
                // dictation text would be a surprise. While speaking, the branch below stops playback.
                if (_stt_engine is not null && _voice_state?.Activity is not null and not VoiceActivity.Idle and not VoiceActivity.Speaking)
                {
                    _stt_engine.Cancel();
                    _editor.Clear();
                    break;
                }
                // TTS still speaking → Esc means skip the rest of the playback.
                if (_tts_engine is not null && _voice_state?.Activity is VoiceActivity.Speaking)
                {
                    _tts_engine.StopPlayback();
                    break;
                }
                // A consumer is waiting on a custom submit: cancel the
                // current run so it sees the skip.
                if (_editor.HasSubmitOverride)
                {
                    _agent_run.CancelCurrentRun();
                    _renderer.WriteSystemMessage("(skipped)");
                    break;
                }
                if (_editor.Popup.IsActive)
                    _editor.DismissPopup();
                else if (_agent_run.IsRunning)
                {
                    _agent_run.CancelCurrentRun();
                    // A CompareExchange of 0 against 0 is an atomic read that never changes the
                    // counter.
                    int queued_now = Interlocked.CompareExchange(ref _queued_count, 0, 0);
                    if (queued_now > 0)
                        _renderer.WriteSystemMessage($"Cancelled. Running next queued message ({queued_now} in queue).");
                }
                else if (_editor.IsEmpty && _attachments.PendingCount > 0)
                {
                    // Esc with nothing to cancel but pending attachments → clear them.
                    _attachments.Clear();
                }
                break;

            case InputAction.CtrlC:
                HandleCtrlC();
                break;

            case InputAction.CtrlO:
                _editor.DismissPopup();
                if (!_renderer.ExpandLastCollapsed())
                    _renderer.WriteSystemMessage("Nothing to expand.");
                break;

            case InputAction.GrabClipboardImage:
                _editor.DismissPopup();
                // The clipboard grab runs off the input thread. Its result is surfaced later
                // through the attachment refresh sink, not awaited here.
                Task.Run(() => _attachments.GrabClipboardImageAsync());
                break;

            case InputAction.VoiceToggle:
                VoiceLog.Write(nameof(SpectreApp),
                    $"VoiceToggle pressed, stt_engine={_stt_engine is not null}, voice_client={_voice_client is not null}, voice_state={_voice_state?.Activity}");
                // The daemon client takes precedence over the local STT engine whenever both are
                // present.
                if (_voice_client is not null)
                {
                    if (_voice_client.Activity == VoiceActivity.Idle)
                        _voice_client.StartListening();
                    else
                        _voice_client.ForceStop();
                }
                else if (_stt_engine is null)
                    _renderer.WriteSystemMessage("  Voice not available. Run: cyvaza --setup-voice");
                else if (_voice_state?.Activity == VoiceActivity.Idle)
                {
                    VoiceLog.Write(nameof(SpectreApp), "Starting streaming...");
                    // Fire-and-forget so the input loop stays responsive.
                    Task.Run(() =>
                    {
                        try { _stt_engine.StartStreaming(); }
                        catch (Exception ex) { VoiceLog.Write(nameof(SpectreApp), $"Start error: {ex}"); _state.VoiceErrorMessage = $"  Voice: {ex.Message}"; Interlocked.Exchange(ref _state.RefreshRequestedFlag, 1); }
                    });
                }
                // Only a recording is stopped: while the answer is spoken or the text normalised
                // there is nothing to stop, and a stop would hand back the last dictation again.
                else if (_voice_state?.Activity == VoiceActivity.Recording)
                {
                    VoiceLog.Write(nameof(SpectreApp), $"Stopping from state {_voice_state?.Activity}...");
                    // Run in the background so a slow stop doesn't stall
                    // the input loop.
                    Task.Run(async () =>
                    {
                        try { await _stt_engine.StopAndNormalizeAsync(); }
                        catch (Exception ex) { VoiceLog.Write(nameof(SpectreApp), $"Stop error: {ex}"); _state.VoiceErrorMessage = $"  Voice: {ex.Message}"; Interlocked.Exchange(ref _state.RefreshRequestedFlag, 1); }
                    });
                }
                break;

            case InputAction.TtsToggle:
                if (_voice_client is not null)
                {
                    // The daemon client and the TTS engine each keep their own auto mode. Only the
                    // one that is active here is toggled.
                    bool client_enabled = _voice_client.ToggleAutoMode();
                    _renderer.WriteSystemMessage(client_enabled ? "  Auto-TTS enabled." : "  Auto-TTS disabled.");
                }
                else if (_tts_engine is null)
                    _renderer.WriteSystemMessage("  TTS not available. Run: cyvaza --setup-voice");
                else
                {
                    bool tts_enabled = _tts_engine.ToggleAutoMode();
                    _renderer.WriteSystemMessage(tts_enabled ? "  Auto-TTS enabled." : "  Auto-TTS disabled.");
                }
                break;

            case InputAction.CycleMode:
                CyclePermissionMode();
                break;

            case InputAction.AcceptCompletion:
                // Tab always tries to accept a highlighted slash completion.
                // Mirror submit() on a miss so the keypress still does something useful.
                if (!_editor.TryAcceptCompletion())
                {
                    string tab_submitted = _editor.Submit();
                    if (!string.IsNullOrWhiteSpace(tab_submitted))
                    {
                        bool tab_queued = false;
                        if (_agent_run.IsRunning)
                        {
                            _renderer.WriteUserMessage(tab_submitted);
                            _renderer.WriteSystemMessage("Queued — will run after the current response.");
                            tab_queued = true;
                        }
                        _submitted_inputs.Writer.TryWrite(new QueuedInput(tab_submitted, tab_queued));
                        Interlocked.Increment(ref _queued_count);
                    }
                }
                break;

            case InputAction.InsertChar:
                // Number keys 1-9 select a session when the session list is shown (no agent run, empty editor)
                if (!_agent_run.IsRunning && _editor.Text.Length == 0 && cmd.Character is >= '1' and <= '9')
                {
                    int index = cmd.Character - '1';
                    var sessions = _renderer.DisplayedSessions;
                    // A digit past the end of the displayed list falls through and is inserted as
                    // ordinary text.
                    if (index < sessions.Count)
                    {
                        // The queued text has a space after /resume, while the registered prefix
                        // action uses "resume:". The mapping between the two is left to
                        // SlashCommandHandler.
                        _submitted_inputs.Writer.TryWrite(new QueuedInput($"/resume {sessions[index].Id}", AlreadyRendered: false));
                        Interlocked.Increment(ref _queued_count);
                        break;
                    }
                }
                _editor.Insert(cmd.Character);
                break;

            // Newline does nothing here. When it is handled, the router above consumes it first.
            case InputAction.Newline:
                break;
        }
    }

    /// <summary>
    /// The LiveDisplay's renderable: editor body, optional completion
    /// popup and the status bar.
    /// </summary>
    private IRenderable BuildInputLayout()
    {
        int term_width = SafeWindowWidth();
        // The session id is cut to at most eight characters. Ids shorter than that are shown in
        // full rather than throwing.
        string short_session = _session_id[..Math.Min(8, _session_id.Length)];

        // Mirror the voice activity into the layout so it can show a
        // listening marker while voice is active.
        VoiceActivity? voice_activity = _voice_client?.Activity ?? _voice_state?.Activity;
        bool voice_active = voice_activity is not null
            && voice_activity != VoiceActivity.Idle;
        IRenderable? popup_renderable = _editor.Popup.IsActive
            ? _editor.RenderPopup()
            : null;

        return TuiLayout.BuildInputLayout(
            _editor.RenderBody(),
            popup_renderable,
            BuildStatusState(),
            _status_bar,
            short_session,
            voice_active,
            term_width);
    }

    private StatusBarState BuildStatusState()
    {
        StatusSnapshot snapshot = _status.Current;
        // This uses the same eight-character rule as BuildInputLayout, so the layout and the
        // status bar show the same short id.
        string short_session = _session_id.Length >= 8 ? _session_id[..8] : _session_id;
        return new StatusBarState(
            AgentIsRunning: _agent_run.IsRunning,
            RunningStartedAt: _agent_run.RunningStartedAt,
            Mode: _current_mode,
            Model: _model,
            CostText: snapshot.CostText,
            TokenText: snapshot.TokenText,
            SessionShortId: short_session,
            QueuedCount: Interlocked.CompareExchange(ref _queued_count, 0, 0),
            VoiceActivity: _voice_client?.Activity ?? _voice_state?.Activity ?? VoiceActivity.Idle,
            TtsAutoMode: _voice_client?.TtsAutoMode ?? _voice_state?.TtsAutoMode ?? false,
            PendingAttachments: _attachments.PendingCount,
            ModalTitle: _modal_coordinator.CurrentTitle);
    }

    /// <summary>
    /// Run the full agent turn for a queued input: write the user message,
    /// collect attachments, expand @file mentions, run the agent in a task
    /// and render the turn summary, then persist and request a recap.
    /// </summary>
    private async Task RunAgentAsync(QueuedInput input, CancellationToken outer_token)
    {
        // Skip the echo if HandleInputAction already wrote the message
        // while waiting for a busy slot — re-rendering here would
        // duplicate the row.
        if (!input.AlreadyRendered)
            _renderer.WriteUserMessage(input.Text);

        // Vision-capable models get images attached inline. The holder's model info carries the
        // config's SupportsVision; ModelCapabilities fills in when it says nothing.
        bool vision = ModelInfoResolver.Resolve(_model, _chat_client_holder?.CurrentModelInfo).SupportsVision == true;

        // First pass: extract absolute image-path mentions (drag-into-terminal case).
        AttachmentExtraction extracted = AttachmentPathDetector.ExtractAndStrip(input.Text, _tool_context.WorkingDirectory);
        foreach (string heic in extracted.HeicWarnings)
            _renderer.WriteSystemMessage($"  HEIC not supported: {Path.GetFileName(heic)} — convert to PNG before attaching.");
        foreach (DetectedAttachment detected in extracted.Attachments)
            _attachments.QueueDetected(detected, vision);

        (string expanded, IReadOnlyList<DetectedAttachment> at_file_images) = AtFileExpander.ExpandWithAttachments(
            extracted.StrippedInput,
            _tool_context.WorkingDirectory,
            warning => _renderer.WriteSystemMessage(warning),
            vision);
        foreach (DetectedAttachment image in at_file_images)
            _attachments.QueueDetected(image, vision);

        // Drain empties the pending attachments, including any added earlier by paste or
        // clipboard. They are all sent with this message only.
        List<PendingAttachment> sent_attachments = _attachments.Drain();
        ChatMessage user_message = AttachmentManager.BuildUserMessage(expanded, sent_attachments, vision);
        // The "sending" line only appears for vision models. For other models the drained list is
        // still passed to BuildUserMessage along with the vision flag.
        if (sent_attachments.Count > 0 && vision)
            _renderer.WriteSystemMessage($"  📎 sending: {string.Join(", ", sent_attachments.Select(a => a.DisplayName))}");

        // The run scope owns the run's cancellation; it ends in the finally below, before the
        // last repaint, so the status bar goes back to idle without a key press.
        using AgentRunController.RunScope run_scope = _agent_run.Begin(outer_token);
        // Capture the run-start timestamp so the summary below can report
        // the elapsed time even if the agent throws.
        DateTime run_started_at = _agent_run.RunningStartedAt;
        CancellationToken token = run_scope.Token;

        try
        {
            // _agent_task is published so the dispatcher can wait on it. The token is passed both
            // to Task.Run and to the loop, so a cancel that arrives before the task starts also
            // surfaces as OperationCanceledException.
            _agent_task = Task.Run(() => _agent_loop.RunAsync(user_message, _tool_context, token), token);
            await _agent_task.ConfigureAwait(false);
            // FinalizeStreaming runs on every exit path before any status text, so an error or
            // "Cancelled." line never interleaves with a half-written streamed row.
            _renderer.FinalizeStreaming();
        }
        catch (OperationCanceledException)
        {
            _renderer.FinalizeStreaming();
            _renderer.WriteSystemMessage("Cancelled.");
        }
        catch (Exception ex)
        {
            _renderer.FinalizeStreaming();
            _renderer.WriteErrorMessage($"Error: {ex.Message}");
        }
        finally
        {
            // The summary is written even after an error or cancel, using the start time captured
            // above.
            TimeSpan elapsed = DateTime.UtcNow - run_started_at;
            _renderer.WriteTurnSummary(elapsed);
            run_scope.Dispose();
            _sink?.RefreshLive();
        }

        // Persist the session after each completed agent turn.
        try
        {
            // The save is awaited before the recap starts, so the recap runs against a session
            // that has already been persisted. A failing save does not stop the recap.
            if (OnSessionSave is not null)
                await OnSessionSave().ConfigureAwait(false);
        }
        catch { /* post-turn persistence is best-effort */ }

        // Fire-and-forget recap after the turn.
        if (OnRecapRequested is not null)
        {
            // The handler is copied to a local before the background task starts, so later
            // unsubscribes cannot null it mid-call.
            Func<Task<string?>> recap_handler = OnRecapRequested;
            _ = Task.Run(async () =>
            {
                try
                {
                    string? recap = await recap_handler().ConfigureAwait(false);
                    if (recap is not null)
                    {
                        _renderer.WriteRecap(recap);
                        _sink?.RefreshLive();
                    }
                }
                catch { /* recap is best-effort */ }
            });
        }
    }

    /// <summary>
    /// User-initiated bash. Routes through CliWrap so the command is
    /// killed on cancel and stdout/stderr are buffered for the preview.
    /// </summary>
    private async Task RunBashPrefixAsync(string command, CancellationToken cancellation_token)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            _renderer.WriteSystemMessage("Usage: !<command> — run a shell command");
            return;
        }

        _renderer.WriteSystemMessage($"! {command}");

        using CancellationTokenSource run_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation_token);

        try
        {
            // Running through bash -c means pipes, globs and redirects in the typed line are
            // interpreted by bash. Validation is off, so a non-zero exit code is reported below
            // rather than thrown.
            BufferedCommandResult result = await Cli.Wrap("bash")
                .WithArguments(["-c", command])
                .WithWorkingDirectory(_tool_context.WorkingDirectory)
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync(run_cts.Token);

            string stdout = result.StandardOutput;
            string stderr = result.StandardError;
            int exit_code = result.ExitCode;

            // Preview up to 20 lines of output, then a count of the rest.
            if (!string.IsNullOrWhiteSpace(stdout))
            {
                // The trailing newline is trimmed before splitting, so output ending in "\n" does
                // not show an empty last line. Example: 25 lines print 20 rows and then "(5 more
                // lines)".
                string[] lines = stdout.TrimEnd().Split('\n');
                int preview = Math.Min(lines.Length, 20);
                for (int i = 0; i < preview; i++)
                    _renderer.WriteSystemMessage($"  ⎿ {lines[i]}");
                if (lines.Length > preview)
                    _renderer.WriteSystemMessage($"  ⎿ … ({lines.Length - preview} more lines)");
            }
            if (!string.IsNullOrWhiteSpace(stderr))
            {
                string trimmed_stderr = stderr.Trim();
                // Stderr is cut to 200 characters with an ellipsis so one failing command cannot
                // flood the scrollback.
                if (trimmed_stderr.Length > 200) trimmed_stderr = trimmed_stderr[..200] + "…";
                _renderer.WriteErrorMessage($"  ⎿ {trimmed_stderr}");
            }
            if (exit_code != 0)
            {
                _renderer.WriteSystemMessage($"  Exit code: {exit_code}");
            }
        }
        catch (OperationCanceledException)
        {
            _renderer.WriteSystemMessage("");
            _renderer.WriteSystemMessage("  Cancelled.");
        }
        catch (Exception ex)
        {
            _renderer.WriteErrorMessage($"  Error: {ex.Message}");
        }
    }

    private async Task HandleSlashCommandAsync(string input, CancellationToken cancellation_token)
    {
        SlashCommandResult result = SlashCommandHandler.Handle(input, _current_mode);

        // Yes/no prompt before applying, through the shared modal
        // coordinator.
        if (result.PreflightConfirm is { } confirm)
        {
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellation_token, _agent_run.CurrentToken);
            var modal = new ConfirmModal(
                confirm.Title, confirm.Question,
                confirm.ConfirmLabel, confirm.CancelLabel,
                confirm.DefaultOnCancel, confirm.DefaultSelectionIsConfirm);
            bool confirmed = await _modal_coordinator.RunAsync(_sink!, modal, linked.Token).ConfigureAwait(false);
            // A declined or cancelled confirm ends the command with nothing applied.
            if (!confirmed)
            {
                _renderer.WriteSystemMessage("  Cancelled.");
                return;
            }
        }

        // The quit check comes after the confirm, so a cancelled confirm never exits.
        if (result.ShouldQuit)
        {
            // Blank line for visual breathing room before Spectre
            // tears down the LiveDisplay.
            _renderer.WriteBlankLine();
            _agent_run.RequestExit();
            return;
        }

        // The mode is applied before the action runs, so an action in the same result sees the new
        // mode.
        if (result.NewMode is { } new_mode)
            ApplyMode(new_mode);

        if (result.Action is not null)
            await HandleSlashActionAsync(result.Action, cancellation_token);

        if (result.ClearConversation)
        {
            // Drop the scrollback and the conversation, then redraw the
            // welcome header so /clear doesn't visually delete the
            // session intro. The session ID stays the same.
            _renderer.Clear();
            _agent_loop.ClearMessages();
            _status.Refresh();
            await WriteWelcomeAsync(CancellationToken.None);
        }

        if (result.Message is not null)
            _renderer.WriteSystemMessage(result.Message);
        // The input loop redraws only on keys or while a modal is open, so the status bar would
        // keep showing the old model, mode or modal title until the next key.
        Interlocked.Exchange(ref _state.RefreshRequestedFlag, 1);
    }

    /// <summary>
    /// Dispatch a slash action token through the registry.
    /// </summary>
    private Task HandleSlashActionAsync(string action, CancellationToken cancellation_token) =>
        _slash_actions.TryDispatchAsync(action, cancellation_token);

    /// <summary>
    /// Load a previous session's messages into the agent loop and
    /// render them into scrollback so the user sees the
    /// conversation history they're picking up.
    /// </summary>
    private async Task ResumeSessionAsync(string session_id)
    {
        if (_session_store is null)
        {
            _renderer.WriteSystemMessage("  Session store not available.");
            return;
        }

        try
        {
            // /sessions and the status bar show 8 characters of an id, so an id that names no
            // session whole is taken as the start of one of this folder's sessions.
            SessionRecord? record = await _session_store.GetSessionAsync(session_id, CancellationToken.None).ConfigureAwait(false)
                ?? (await _session_store.ListSessionsAsync(_tool_context.WorkingDirectory, CancellationToken.None).ConfigureAwait(false))
                    .FirstOrDefault(s => s.Id.StartsWith(session_id, StringComparison.Ordinal));
            session_id = record?.Id ?? session_id;
            IReadOnlyList<ChatMessage> messages = await _session_store.LoadMessagesAsync(session_id, CancellationToken.None).ConfigureAwait(false);

            // An empty session is refused before anything changes, so the current conversation and
            // session id stay in place.
            if (messages.Count == 0)
            {
                _renderer.WriteSystemMessage("  Session has no messages.");
                return;
            }

            // Messages are loaded before the id is switched. If loading throws, _session_id still
            // names the session that is actually in the loop.
            _agent_loop.LoadMessages(messages);
            _session_id = session_id;
            // History follows the session id, so prompt recall lists this session's entries after
            // the resume.
            _history.SessionId = session_id;

            _renderer.Clear();
            _renderer.WriteSessionHistory(messages);

            // The session's model comes back with it; the config default is left as it is.
            if (record is { Model.Length: > 0 } && !string.Equals(record.Model, _model, StringComparison.Ordinal))
                await ApplyModelSwitchAsync(record.Model, persist_default: false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _renderer.WriteErrorMessage($"  Failed to resume: {ex.Message}");
        }
    }

    /// <summary>
    /// Hardcoded fallback model list, used when the injected catalog returns
    /// nothing (offline, no providers configured, etc.). Kept here as a single
    /// source so the picker never shows an empty modal.
    /// </summary>
    private static readonly string[] s_known_model_ids =
    [
        "anthropic/claude-opus-4-7",
        "anthropic/claude-sonnet-4-6",
        "anthropic/claude-haiku-4-5-20251001",
        "openai/gpt-4o",
        "openai/gpt-4o-mini",
        "openai/gpt-4.1",
        "ollama/llama3.1",
    ];

    /// <summary>
    /// The sentinel is a single shared instance, matched by reference in the picker.
    /// </summary>
    private static readonly ModelInfo s_custom_model_sentinel = new() { Id = "+ Type a custom model id…" };

    /// <summary>
    /// Fetch the model list from the injected catalog, falling back to the
    /// hardcoded list when the catalog is unavailable or errors. Always
    /// includes the currently-active model.
    /// </summary>
    private async Task<IReadOnlyList<ModelInfo>> GetModelListAsync(CancellationToken ct)
    {
        List<ModelInfo> items = [];
        if (_model_catalog is not null)
        {
            try
            {
                // A failed listing is null by the catalog's contract and adds nothing.
                IReadOnlyList<ModelInfo>? catalog = await _model_catalog.ListModelsAsync(ct).ConfigureAwait(false);
                items.AddRange(catalog ?? []);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _renderer.WriteErrorMessage($"  Failed to list models: {ex.Message}");
            }
        }

        // What /models saved (added, edited, toggled) is read back from the config files and laid
        // over the listed entries, so the lists show each model as it was saved.
        foreach (ModelInfo configured in ConfigLoader.Load(_tool_context.WorkingDirectory).Models)
        {
            int index = items.FindIndex(m => string.Equals(m.Id, configured.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) items[index] = ModelInfoResolver.Merge(configured, items[index]);
            else items.Add(configured);
        }

        // The fallback list is only used when the catalog gave nothing, whether because it is
        // absent, failed or returned empty. It is never merged with real catalog results.
        if (items.Count == 0)
        {
            foreach (string id in s_known_model_ids)
                items.Add(ModelInfoResolver.Resolve(id));
        }

        // Always ensure the currently-active model is selectable, even when
        // the catalog doesn't list it.
        if (!string.IsNullOrEmpty(_model)
            && !items.Any(m => string.Equals(m.Id, _model, StringComparison.OrdinalIgnoreCase)))
        {
            // The current model goes first so the picker can always show it.
            items.Insert(0, ModelInfoResolver.Resolve(_model));
        }

        return items;
    }

    private static string FormatTokenCount(int tokens) => tokens switch
    {
        >= 1_000_000 => $"{tokens / 1_000_000.0:0.#}M",
        >= 1_000 => $"{tokens / 1_000.0:0.#}K",
        _ => tokens.ToString(),
    };

    private string FormatModelRow(ModelInfo m)
    {
        // The sentinel is matched by reference, so a real model that happens to have the same id
        // text is still formatted normally.
        if (ReferenceEquals(m, s_custom_model_sentinel)) return m.Id;
        // Resolving fills gaps in the listed entry so the row can show context size and capability
        // letters. Unknown values show as "?" or no letter.
        ModelInfo eff = ModelInfoResolver.Resolve(m.Id, m);
        string context = eff.ContextWindowTokens.HasValue ? FormatTokenCount(eff.ContextWindowTokens.Value) : "?";
        string caps = (eff.SupportsVision == true ? "V" : "")
                    + (eff.SupportsThinking == true ? "T" : "")
                    + (eff.SupportsToolCalls == true ? "F" : "");
        string caps_str = caps.Length > 0 ? $" [{caps}]" : "";
        string mark = string.Equals(m.Id, _model, StringComparison.OrdinalIgnoreCase) ? "  (current)" : "";
        if (!m.IsEnabled) mark += "  (disabled)";
        return $"{m.Id}  {context}{caps_str}{mark}";
    }

    /// <summary>
    /// /model with no args: open a PickerModal listing known models. On
    /// apply, persist the selection through ApplyModelSwitchAsync.
    /// </summary>
    private async Task ShowModelPickerAsync()
    {
        if (_chat_client_holder is null || _client_factory is null)
        {
            _renderer.WriteErrorMessage("  /model is unavailable: holder/factory not wired.");
            return;
        }

        CancellationToken token = _agent_run.CurrentToken;

        // The list is copied so the sentinel can be added without changing what GetModelListAsync
        // returned.
        // Models disabled in /models are left out of the picker.
        List<ModelInfo> items = [.. (await GetModelListAsync(token).ConfigureAwait(false)).Where(m => m.IsEnabled)];
        items.Add(s_custom_model_sentinel);
        PickerModal<ModelInfo> modal = new PickerModal<ModelInfo>(
            title: "Switch model",
            items: items,
            formatter: FormatModelRow,
            empty_message: "No models available.",
            max_width: 80,
            hint: "↑↓ select  Enter confirm  Esc cancel");
        ModelInfo? picked = await _modal_coordinator.RunAsync(_sink!, modal, token).ConfigureAwait(false);
        // This equality is ordinal and case-sensitive, unlike the "(current)" marker. Picking the
        // current id with different casing still switches models.
        if (picked is null || string.Equals(picked.Id, _model, StringComparison.Ordinal))
            return; // Cancelled or no-op pick.

        string? chosen;
        if (ReferenceEquals(picked, s_custom_model_sentinel))
        {
            chosen = await PromptCustomModelIdAsync(token).ConfigureAwait(false);
            if (chosen is null) return;
        }
        else
        {
            chosen = picked.Id;
        }

        await ApplyModelSwitchAsync(chosen).ConfigureAwait(false);
    }

    // ─── Models + Providers dialogs ──────────────────────────────────────

    private async Task ShowModelsManagerAsync()
    {
        if (_chat_client_holder is null || _client_factory is null)
        {
            _renderer.WriteErrorMessage("  /models is unavailable: holder/factory not wired.");
            return;
        }

        CancellationToken token = _agent_run.CurrentToken;

        while (true)
        {
            IReadOnlyList<ModelInfo> fetched = await GetModelListAsync(token).ConfigureAwait(false);

            // The sentinels are created fresh on every pass and matched by reference, so a catalog
            // entry with the same text cannot trigger them.
            ModelInfo add_sentinel = new ModelInfo { Id = "+ Add custom model" };
            ModelInfo refresh_sentinel = new ModelInfo { Id = "↻ Refresh from providers" };

            List<ModelInfo> items = new(fetched);
            items.Add(add_sentinel);
            items.Add(refresh_sentinel);

            PickerModal<ModelInfo> modal = new PickerModal<ModelInfo>(
                title: "Model manager",
                items: items,
                formatter: m => ReferenceEquals(m, add_sentinel) || ReferenceEquals(m, refresh_sentinel)
                    ? m.Id
                    : FormatModelRow(m),
                empty_message: "No models available.",
                max_width: 80,
                hint: "↑↓ select  Enter manage  Esc close");

            ModelInfo? selected = await _modal_coordinator.RunAsync(_sink!, modal, token).ConfigureAwait(false);

            if (selected is null)
                return;

            if (ReferenceEquals(selected, add_sentinel))
            {
                string? new_id = await PromptCustomModelIdAsync(token).ConfigureAwait(false);
                if (new_id is not null)
                {
                    ModelInfo new_model = ModelInfoResolver.Resolve(new_id);
                    ModelInfo edited = await ShowModelEditorAsync(new_model, token).ConfigureAwait(false);
                    // An added model is written to config but not activated. Activation only
                    // happens through "Set as default".
                    await UserConfigWriter.UpsertModelAsync(edited, token).ConfigureAwait(false);
                    _renderer.WriteSystemMessage($"  Added {edited.Id} to config.");
                }
                continue;
            }

            if (ReferenceEquals(selected, refresh_sentinel))
            {
                if (_model_catalog is null)
                    continue;
                // The cache is invalidated first so the listing below goes to the providers
                // instead of returning stale entries.
                _model_catalog.InvalidateCache();
                _renderer.WriteSystemMessage("  Refreshing model catalog…");
                try
                {
                    IReadOnlyList<ModelInfo> fresh = await _model_catalog.ListModelsAsync(token).ConfigureAwait(false)
                        ?? throw new InvalidOperationException("the providers gave no model list.");
                    await UserConfigWriter.SyncModelsFromCatalogAsync(fresh, token).ConfigureAwait(false);
                    _renderer.WriteSystemMessage($"  Synced {fresh.Count} models to config.");
                }
                catch (Exception ex)
                {
                    _renderer.WriteErrorMessage($"  Refresh failed: {ex.Message}");
                }
                continue;
            }

            // User selected a model — show per-model actions.
            string[] actions = ["Set as default", "Edit properties", "Toggle enabled/disabled", "Back"];
            PickerModal<string> actions_modal = new PickerModal<string>(
                title: $"Actions: {selected.Id}",
                items: actions,
                formatter: a => a,
                empty_message: "No items.",
                max_width: 50,
                hint: "↑↓ select  Enter confirm  Esc cancel");

            string? action = await _modal_coordinator.RunAsync(_sink!, actions_modal, token).ConfigureAwait(false);

            if (action is null || action == "Back")
                continue;

            if (action == "Set as default")
            {
                await ApplyModelSwitchAsync(selected.Id).ConfigureAwait(false);
            }
            else if (action == "Edit properties")
            {
                ModelInfo edited = await ShowModelEditorAsync(selected, token).ConfigureAwait(false);
                await UserConfigWriter.UpsertModelAsync(
                    edited with { Source = ModelInfoSource.UserConfig }, token).ConfigureAwait(false);
                _renderer.WriteSystemMessage($"  Saved properties for {edited.Id}.");
            }
            else if (action == "Toggle enabled/disabled")
            {
                ModelInfo edited = selected with { IsEnabled = !selected.IsEnabled, Source = ModelInfoSource.UserConfig };
                await UserConfigWriter.UpsertModelAsync(edited, token).ConfigureAwait(false);
                _renderer.WriteSystemMessage($"  {edited.Id} is now {(edited.IsEnabled ? "enabled" : "disabled")}.");
            }
        }
    }

    private async Task<ModelInfo> ShowModelEditorAsync(ModelInfo model, CancellationToken ct)
    {
        // The editor starts from resolved values, so fields the entry left null may show filled-in
        // numbers. Whatever is shown is written back on save.
        ModelInfo eff = ModelInfoResolver.Resolve(model.Id, model);

        int? context_window = eff.ContextWindowTokens;
        int? max_output = eff.MaxOutputTokens;
        bool? vision = eff.SupportsVision;
        bool? thinking = eff.SupportsThinking;
        bool? tool_calls = eff.SupportsToolCalls;
        bool? streaming = eff.SupportsStreaming;

        List<FormField> fields = new(6)
        {
            new FormField("Context window", context_window?.ToString() ?? "?",
                async (ctx, ct2) =>
                {
                    TextInputModal modal = new TextInputModal(
                        "Context window", "Enter context window token count:",
                        context_window?.ToString() ?? "",
                        v => int.TryParse(v, out int n) && n > 0 ? null : "Must be a positive integer");
                    string? result = await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                    // The validator already requires a positive integer. The TryParse is a second
                    // guard before the local value changes. A null result (Esc) keeps the old
                    // value and display.
                    if (result is not null && int.TryParse(result, out int parsed))
                    {
                        context_window = parsed;
                        return parsed.ToString();
                    }
                    return null;
                }),

            new FormField("Max output", max_output?.ToString() ?? "?",
                async (ctx, ct2) =>
                {
                    TextInputModal modal = new TextInputModal(
                        "Max output", "Enter max output token count:",
                        max_output?.ToString() ?? "",
                        v => int.TryParse(v, out int n) && n > 0 ? null : "Must be a positive integer");
                    string? result = await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                    if (result is not null && int.TryParse(result, out int parsed))
                    {
                        max_output = parsed;
                        return parsed.ToString();
                    }
                    return null;
                }),

            new FormField("Vision", vision == true ? "yes" : vision == false ? "no" : "?",
                async (ctx, ct2) =>
                {
                    var modal = new ConfirmModal("Vision", "Supports vision (image input)?",
                        "Yes", "No", false, vision == true);
                    bool result = await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                    vision = result;
                    return result ? "yes" : "no";
                }),

            new FormField("Thinking", thinking == true ? "yes" : thinking == false ? "no" : "?",
                async (ctx, ct2) =>
                {
                    var modal = new ConfirmModal("Thinking", "Supports extended thinking?",
                        "Yes", "No", false, thinking == true);
                    bool result = await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                    thinking = result;
                    return result ? "yes" : "no";
                }),

            new FormField("Tool calls", tool_calls == true ? "yes" : tool_calls == false ? "no" : "?",
                async (ctx, ct2) =>
                {
                    var modal = new ConfirmModal("Tool calls", "Supports function/tool calling?",
                        "Yes", "No", false, tool_calls == true);
                    bool result = await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                    tool_calls = result;
                    return result ? "yes" : "no";
                }),

            new FormField("Streaming", streaming == true ? "yes" : streaming == false ? "no" : "?",
                async (ctx, ct2) =>
                {
                    var modal = new ConfirmModal("Streaming", "Supports streaming responses?",
                        "Yes", "No", false, streaming == true);
                    bool result = await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                    streaming = result;
                    return result ? "yes" : "no";
                }),
        };

        FormModal<ModelInfo> modal = new FormModal<ModelInfo>(
            "Edit: " + model.Id,
            fields,
            () => model with
            {
                ContextWindowTokens = context_window,
                MaxOutputTokens = max_output,
                SupportsVision = vision,
                SupportsThinking = thinking,
                SupportsToolCalls = tool_calls,
                SupportsStreaming = streaming,
            },
            max_width: 60);

        return await _modal_coordinator.RunAsync(_sink!, modal, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Prompt for a model id via the shared <see cref="AskUserModal"/>.
    /// Validates the "provider/model" slash format and that the provider
    /// prefix exists in <c>_config.Providers</c>; loops back into the
    /// modal on bad input so the user doesn't have to restart. Returns
    /// the composed id on a valid submit, or null on Esc.
    /// </summary>
    private async Task<string?> PromptCustomModelIdAsync(CancellationToken cancellation_token)
    {
        while (true)
        {
            // A blank or whitespace-only answer is treated as Esc and returns null. Any other bad
            // input loops back to the same prompt instead of returning. A text modal, since the
            // editor-backed ask prompt only ends through a run's cancellation, which is absent here.
            string? raw = await _modal_coordinator.RunAsync(_sink!,
                new TextInputModal("Custom model", "Enter model id (provider/model). Esc to cancel."), cancellation_token).ConfigureAwait(false);
            string chosen = raw?.Trim() ?? "";
            if (string.IsNullOrEmpty(chosen))
                return null;

            int slash = chosen.IndexOf('/');
            // This rejects a missing slash, a leading slash ("/model") and a trailing slash
            // ("anthropic/"). For example, "openai/gpt-4o" passes with the slash at index 6 and
            // prefix "openai".
            if (slash <= 0 || slash == chosen.Length - 1)
            {
                _renderer.WriteSystemMessage("  Invalid format. Expected 'provider/model' (e.g. 'anthropic/claude-sonnet-4-6').");
                continue;
            }
            string prefix = chosen[..slash];
            // The provider-key check only runs when config is loaded. Without config, any
            // well-formed prefix is accepted and left to the factory smoke test below.
            if (_config is not null && !_config.Providers.ContainsKey(prefix))
            {
                string known = string.Join(", ", _config.Providers.Keys);
                _renderer.WriteSystemMessage($"  Provider '{prefix}' is not configured. Known: {(known.Length > 0 ? known : "(none)")}.");
                continue;
            }
            // Smoke test the factory before committing — catches env-var
            // resolution / impl registration errors at the prompt rather
            // than at ApplyModelSwitchAsync.
            try
            {
                // The throwaway client is disposed straight away through the factory. Only whether
                // Create throws matters here.
                IChatClient probe_client = _client_factory!.Create(chosen);
                _client_factory.DisposeClient(probe_client);
            }
            catch (Exception ex)
            {
                _renderer.WriteSystemMessage($"  Cannot use '{chosen}': {ex.Message}");
                continue;
            }
            return chosen;
        }
    }

    /// <summary>
    /// Persist a chosen model id to config, build the new chat client,
    /// swap it into the holder, and update the session row + status
    /// snapshot. Refused while the agent is running.
    /// </summary>
    private async Task ApplyModelSwitchAsync(string chosen, bool persist_default = true)
    {
        if (_chat_client_holder is null || _client_factory is null)
            return;

        // The switch is refused while the loop is running, so the holder is never swapped under a
        // live turn.
        if (_agent_loop.IsRunning)
        {
            _renderer.WriteSystemMessage("  Cannot switch models while the agent is running. Cancel the current turn (Esc) first.");
            return;
        }

        try
        {
            // The config write happens first. If building the client then fails, the new default
            // is still saved and the message below tells the user a restart is needed.
            if (persist_default)
                await UserConfigWriter.SetDefaultModelAsync(chosen, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _renderer.WriteErrorMessage($"  Failed to write {ConfigPaths.UserConfigFile}: {ex.Message}");
            return;
        }

        IChatClient new_client;
        try
        {
            new_client = _client_factory.Create(chosen);
        }
        catch (Exception ex)
        {
            _renderer.WriteErrorMessage($"  Failed to construct new client: {ex.Message}");
            if (persist_default)
                _renderer.WriteSystemMessage($"  Saved {chosen} as DefaultModel but kept active session on {(_model.Length == 0 ? "(no model)" : _model)}. Restart to apply.");
            return;
        }

        IChatClient? old = _chat_client_holder.Current;
        // The configured entry and the cached catalog entry both feed the resolver. Either may be
        // null, and the catalog lookup ignores cancellation.
        ModelInfo? configured = _config?.Models.FirstOrDefault(m => string.Equals(m.Id, chosen, StringComparison.OrdinalIgnoreCase));
        ModelInfo? cached = null;
        if (_model_catalog is not null)
        {
            try
            {
                IReadOnlyList<ModelInfo>? catalog = await _model_catalog.ListModelsAsync(CancellationToken.None).ConfigureAwait(false);
                cached = catalog?.FirstOrDefault(m => string.Equals(m.Id, chosen, StringComparison.OrdinalIgnoreCase));
            }
            catch { /* catalog lookup is best-effort; resolver falls back to static table */ }
        }

        ModelInfo model = ModelInfoResolver.Resolve(chosen, configured, cached);
        // The holder is swapped before the old client is disposed, so nothing still reads a
        // disposed client through the holder. The reference check keeps a factory that returns the
        // same instance from disposing the live client.
        _chat_client_holder.Set(new_client, chosen, model);
        if (old is not null && !ReferenceEquals(old, new_client))
            _client_factory.DisposeClient(old);

        // _model is updated only after the holder swap succeeds, so the status bar never names a
        // model without a client.
        _model = chosen;

        // Persist the new model name on the current session so a resumed
        // session picks up the right model.
        if (_session_store is not null)
        {
            try
            {
                await _session_store.UpdateModelAsync(_session_id, chosen, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _renderer.WriteSystemMessage($"  Saved to config but failed to update session row: {ex.Message}");
            }
        }

        _renderer.WriteSystemMessage($"  Switched to {chosen}. Future turns use the new model.");
        _status.Refresh();
    }

    private async Task ShowProvidersManagerAsync()
    {
        if (_config is null)
        {
            _renderer.WriteErrorMessage("  /providers is unavailable: config not loaded.");
            return;
        }

        CancellationToken token = _agent_run.CurrentToken;

        while (true)
        {
            // The provider list is re-read from config on every pass, so adds, edits and removals
            // show up right away.
            List<ProviderConfig> items = _config.Providers.Values.ToList();
            var add_sentinel = new ProviderConfig { Name = "+ Add provider" };
            items.Add(add_sentinel);

            PickerModal<ProviderConfig> modal = new PickerModal<ProviderConfig>(
                title: "Providers",
                items: items,
                formatter: FormatProviderRow,
                empty_message: "No providers configured.",
                max_width: 70,
                hint: "↑↓ select  Enter manage  Esc close");

            ProviderConfig? selected = await _modal_coordinator.RunAsync(_sink!, modal, token).ConfigureAwait(false);

            if (selected is null)
                return;

            if (ReferenceEquals(selected, add_sentinel))
            {
                await ShowAddProviderAsync(token).ConfigureAwait(false);
                continue;
            }

            string[] actions = ["Edit properties", "Test connection", "Remove", "Back"];
            PickerModal<string> actions_modal = new PickerModal<string>(
                title: $"Actions: {selected.Name}",
                items: actions,
                formatter: a => a,
                empty_message: "No items.",
                max_width: 50,
                hint: "↑↓ select  Enter confirm  Esc cancel");

            string? action = await _modal_coordinator.RunAsync(_sink!, actions_modal, token).ConfigureAwait(false);

            if (action is null || action == "Back")
                continue;

            if (action == "Edit properties")
            {
                ProviderConfig edited = await ShowProviderEditorAsync(selected, token).ConfigureAwait(false);
                try
                {
                    await UserConfigWriter.UpsertProviderAsync(edited, token).ConfigureAwait(false);
                    // The in-memory config is updated only after the file write succeeds, and the
                    // fetchers are then rebuilt from it.
                    _config.Providers[edited.Name] = edited;
                    RebuildCatalogFetchers();
                    _renderer.WriteSystemMessage($"  Saved provider {edited.Name}.");
                }
                catch (Exception ex)
                {
                    _renderer.WriteErrorMessage($"  Failed to save: {ex.Message}");
                }
            }
            else if (action == "Test connection")
            {
                await TestProviderConnectionAsync(selected, token).ConfigureAwait(false);
            }
            else if (action == "Remove")
            {
                var confirm = new ConfirmModal("Remove provider", $"Remove '{selected.Name}'? Models using this provider will stop working.", "Yes", "No", false, false);
                bool remove = await _modal_coordinator.RunAsync(_sink!, confirm, token).ConfigureAwait(false);
                if (remove)
                {
                    try
                    {
                        await UserConfigWriter.RemoveProviderAsync(selected.Name, token).ConfigureAwait(false);
                        _config.Providers.Remove(selected.Name);
                        RebuildCatalogFetchers();
                        _renderer.WriteSystemMessage($"  Removed provider {selected.Name}.");
                    }
                    catch (Exception ex)
                    {
                        _renderer.WriteErrorMessage($"  Failed to remove: {ex.Message}");
                    }
                }
            }
        }
    }

    private async Task ShowAddProviderAsync(CancellationToken ct)
    {
        PickerModal<string> type_modal = new PickerModal<string>(
            "Provider type",
            ProviderConfig.KnownTypes,
            t => t,
            "No items.",
            50,
            "↑↓ select  Enter confirm  Esc cancel");

        string? chosen_type = await _modal_coordinator.RunAsync(_sink!, type_modal, ct).ConfigureAwait(false);

        if (chosen_type is null)
            return;

        // Determine default instance key — suffix if taken
        string default_key = chosen_type;
        if (_config is not null && _config.Providers.ContainsKey(chosen_type))
        {
            // Suffixes are tried from -2 to -99. If all are taken, the bare type stays as the
            // default and the key validator rejects it until the user types another key.
            for (int i = 2; i < 100; i++)
            {
                string candidate = $"{chosen_type}-{i}";
                if (!_config.Providers.ContainsKey(candidate)) { default_key = candidate; break; }
            }
        }

        TextInputModal key_modal = new TextInputModal(
            "Instance key",
            "Enter a unique name for this provider instance:",
            default_key,
            v =>
            {
                if (string.IsNullOrWhiteSpace(v)) return "Key must not be empty";
                // Instance keys are limited to letters, digits, '-' and '_'.
                if (v.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_')) return "Only letters, digits, hyphens, and underscores allowed";
                if (_config is not null && _config.Providers.ContainsKey(v)) return $"Key '{v}' already exists";
                return null;
            });

        string? instance_key = await _modal_coordinator.RunAsync(_sink!, key_modal, ct).ConfigureAwait(false);

        if (instance_key is null)
            return;

        // Type is stored only when the key differs from the type name. A key equal to the type
        // leaves Type null, and the effective type comes from the name.
        bool type_needed = !string.Equals(instance_key, chosen_type, StringComparison.Ordinal);
        ProviderConfig draft = new ProviderConfig
        {
            Name = instance_key,
            Type = type_needed ? chosen_type : null,
        };

        ProviderConfig edited = await ShowProviderEditorAsync(draft, ct).ConfigureAwait(false);
        try
        {
            await UserConfigWriter.UpsertProviderAsync(edited, ct).ConfigureAwait(false);
            _config!.Providers[edited.Name] = edited;
            RebuildCatalogFetchers();
            _renderer.WriteSystemMessage($"  Added provider {edited.Name} ({edited.EffectiveType}).");
        }
        catch (Exception ex)
        {
            _renderer.WriteErrorMessage($"  Failed to save: {ex.Message}");
        }
    }

    private async Task<ProviderConfig> ShowProviderEditorAsync(ProviderConfig provider, CancellationToken ct)
    {
        string? api_key = provider.ApiKey;
        string? api_key_env_var = provider.ApiKeyEnvVar;
        string? endpoint = provider.Endpoint;
        string? foundry_resource = provider.FoundryResource;
        string? foundry_api_key = provider.FoundryApiKey;
        string? foundry_api_key_env_var = provider.FoundryApiKeyEnvVar;

        List<FormField> fields = new(4)
        {
            new FormField("Type", provider.EffectiveType,
                async (ctx, ct2) =>
                {
                    PickerModal<string> modal = new PickerModal<string>(
                        "Provider type", ProviderConfig.KnownTypes, t => t,
                        "No items.", 50, "↑↓ select  Enter confirm  Esc cancel");
                    return await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                }),

            new FormField("API key", api_key != null ? "••••(set)" : "(not set)",
                async (ctx, ct2) =>
                {
                    TextInputModal modal = new TextInputModal(
                        "API key", "Enter API key (or leave empty to clear):", "", null);
                    string? result = await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                    if (result is null) return null;
                    api_key = string.IsNullOrEmpty(result) ? null : result;
                    return api_key != null ? "••••(set)" : "(not set)";
                }),

            new FormField("API key env var", api_key_env_var ?? "(not set)",
                async (ctx, ct2) =>
                {
                    TextInputModal modal = new TextInputModal(
                        "API key env var", "Environment variable name for API key:",
                        api_key_env_var ?? "", null);
                    string? result = await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                    if (result is null) return null;
                    api_key_env_var = string.IsNullOrEmpty(result) ? null : result;
                    return api_key_env_var ?? "(not set)";
                }),

            new FormField("Endpoint", endpoint ?? "(not set)",
                async (ctx, ct2) =>
                {
                    TextInputModal modal = new TextInputModal(
                        "Endpoint", "Enter endpoint URL:",
                        endpoint ?? "", v => Uri.TryCreate(v, UriKind.Absolute, out _) || string.IsNullOrEmpty(v) ? null : "Must be a valid URL");
                    string? result = await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                    if (result is null) return null;
                    endpoint = string.IsNullOrEmpty(result) ? null : result;
                    return endpoint ?? "(not set)";
                }),
        };

        // The extra fields depend on the effective type when the editor opens. A type changed
        // inside the same form does not add or remove them.
        if (provider.EffectiveType == "anthropic")
        {
            fields.Add(new FormField("Foundry resource", foundry_resource ?? "(not set)",
                async (ctx, ct2) =>
                {
                    TextInputModal modal = new TextInputModal(
                        "Foundry resource", "Azure Foundry resource name:",
                        foundry_resource ?? "", null);
                    string? result = await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                    if (result is null) return null;
                    foundry_resource = string.IsNullOrEmpty(result) ? null : result;
                    return foundry_resource ?? "(not set)";
                }));

            fields.Add(new FormField("Foundry API key", foundry_api_key != null ? "••••(set)" : "(not set)",
                async (ctx, ct2) =>
                {
                    TextInputModal modal = new TextInputModal(
                        "Foundry API key", "Enter Foundry API key (or leave empty to clear):",
                        "", null);
                    string? result = await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                    if (result is null) return null;
                    foundry_api_key = string.IsNullOrEmpty(result) ? null : result;
                    return foundry_api_key != null ? "••••(set)" : "(not set)";
                }));

            fields.Add(new FormField("Foundry key env var", foundry_api_key_env_var ?? "(not set)",
                async (ctx, ct2) =>
                {
                    TextInputModal modal = new TextInputModal(
                        "Foundry key env var", "Environment variable for Foundry API key:",
                        foundry_api_key_env_var ?? "", null);
                    string? result = await ctx.PushAsync(modal, ct2).ConfigureAwait(false);
                    if (result is null) return null;
                    foundry_api_key_env_var = string.IsNullOrEmpty(result) ? null : result;
                    return foundry_api_key_env_var ?? "(not set)";
                }));
        }

        // The result factory sets Type from the first field's display value. It compares that
        // value to the provider name, not to the old type.
        string? new_type = provider.Type;

        FormModal<ProviderConfig> modal = new FormModal<ProviderConfig>(
            "Edit: " + provider.Name,
            fields,
            () =>
            {
                // The type field's display value holds the picked type.
                string picked_type = fields[0].DisplayValue;
                bool type_changed = !string.Equals(picked_type, provider.Name, StringComparison.Ordinal);
                new_type = type_changed ? picked_type : provider.Type;
                return provider with
                {
                    Type = new_type,
                    ApiKey = api_key,
                    ApiKeyEnvVar = api_key_env_var,
                    Endpoint = endpoint,
                    FoundryResource = foundry_resource,
                    FoundryApiKey = foundry_api_key,
                    FoundryApiKeyEnvVar = foundry_api_key_env_var,
                };
            },
            max_width: 65);

        return await _modal_coordinator.RunAsync(_sink!, modal, ct).ConfigureAwait(false);
    }

    private async Task TestProviderConnectionAsync(ProviderConfig provider, CancellationToken ct)
    {
        _renderer.WriteSystemMessage($"  Testing connection to {provider.Name}...");
        try
        {
            // The HttpClient and the fetcher only live for this one test.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            IProviderModelFetcher? fetcher = ProviderModelFetcherFactory.Create(provider.Name, provider, http);
            if (fetcher is null)
            {
                _renderer.WriteErrorMessage($"  Unknown provider type: {provider.EffectiveType}");
                return;
            }
            using var timeout_cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The fetch gets its own 10-second limit on top of the caller's token. The HttpClient
            // timeout gives the same bound.
            timeout_cts.CancelAfter(TimeSpan.FromSeconds(10));
            IReadOnlyList<ModelInfo>? models = await fetcher.FetchModelsAsync(provider, timeout_cts.Token).ConfigureAwait(false);
            var msg = new MessageModal("Connection test", models is null
                ? $"Failed: {provider.Name} gave no model list."
                : $"Connected to {provider.Name}. Found {models.Count} model(s).", "Press any key to dismiss");
            await _modal_coordinator.RunAsync(_sink!, msg, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            var msg = new MessageModal("Connection test", $"Failed: {ex.Message}", "Press any key to dismiss");
            await _modal_coordinator.RunAsync(_sink!, msg, ct).ConfigureAwait(false);
        }
    }

    private static string FormatProviderRow(ProviderConfig p)
    {
        // Rows starting with "+" are sentinels and are shown as they are.
        if (p.Name.StartsWith("+"))
            return p.Name;

        string type_suffix = !string.Equals(p.Name, p.EffectiveType, StringComparison.Ordinal)
            ? $"  ({p.EffectiveType})"
            : "";

        string key_status = p.ApiKey is not null || p.ApiKeyEnvVar is not null
            ? ""
            : p.EffectiveType is "ollama" or "lm-studio" or "local" ? "" : "  [no key]";

        return $"{p.Name}{type_suffix}{key_status}";
    }

    private void RebuildCatalogFetchers()
    {
        // Fetchers can only be swapped on the concrete catalog type. Any other catalog keeps its
        // existing fetchers.
        if (_model_catalog is not ProviderModelCatalog catalog || _config is null)
            return;

        // The new fetchers keep the HttpClient, so they get the run's shared one, never disposed.
        var http = Program.CatalogHttp;
        var new_fetchers = new List<IProviderModelFetcher>();
        foreach (KeyValuePair<string, ProviderConfig> kvp in _config.Providers)
        {
            IProviderModelFetcher? fetcher = ProviderModelFetcherFactory.Create(kvp.Key, kvp.Value, http);
            if (fetcher is not null)
                new_fetchers.Add(fetcher);
        }
        catalog.ReplaceFetchers(new_fetchers);
    }

    /// <summary>
    /// /sessions: list recent persisted sessions for this
    /// working directory so the user can pick one to /resume.
    /// </summary>
    private async Task ShowSessionListAsync()
    {
        if (_session_store is null)
        {
            _renderer.WriteSystemMessage("  Session store not available.");
            return;
        }

        try
        {
            IReadOnlyList<SessionRecord> sessions = await _session_store.ListSessionsAsync(_tool_context.WorkingDirectory, CancellationToken.None);
            _renderer.WriteSessionList(sessions, _session_id);
        }
        catch (Exception ex)
        {
            _renderer.WriteErrorMessage($"  Error loading sessions: {ex.Message}");
        }
    }

    /// <summary>
    /// /resume with no arguments: open an interactive session picker
    /// and resume the picked session.
    /// </summary>
    private async Task ShowSessionPickerAsync(CancellationToken ct)
    {
        if (_session_store is null)
        {
            _renderer.WriteSystemMessage("  Session store not available.");
            return;
        }

        try
        {
            IReadOnlyList<SessionRecord> all_sessions = await _session_store.ListSessionsAsync(_tool_context.WorkingDirectory, CancellationToken.None);
            var displayed = new List<SessionRecord>();
            foreach (var s in all_sessions)
            {
                // The current session and untitled sessions are skipped, and at most 15 are
                // listed. Sessions skipped by the filter do not count toward the limit.
                if (s.Id == _session_id) continue; // current session
                if (string.IsNullOrEmpty(s.Title)) continue; // skip untitled (empty sessions)
                if (displayed.Count >= 15) break;
                displayed.Add(s);
            }

            if (displayed.Count == 0)
            {
                _renderer.WriteSystemMessage("  No sessions to resume.");
                return;
            }

            var picker = new SessionPicker(displayed);
            // The app's token closes the picker at shutdown, so the dispatcher it holds can end.
            SessionRecord? picked = await _modal_coordinator.RunAsync(_sink!, picker, ct);

            if (picked is not null)
                await ResumeSessionAsync(picked.Id);
        }
        catch (Exception ex)
        {
            _renderer.WriteErrorMessage($"  Error loading sessions: {ex.Message}");
        }
    }

    /// <summary>
    /// Print the startup header + system intro + any restored conversation
    /// once at the start. Stored as ordinary scrollback rows, so we don't
    /// have to keep them in the Live.
    /// </summary>
    private async Task WriteWelcomeAsync(CancellationToken cancellation_token)
    {
        IReadOnlyList<SessionRecord> sessions = [];
        if (_session_store is not null)
        {
            // A failing session listing does not block startup. The welcome is just written
            // without recent sessions.
            try { sessions = await _session_store.ListSessionsAsync(_tool_context.WorkingDirectory, cancellation_token); }
            catch { sessions = []; }
        }

        _renderer.WriteWelcome(_model, _current_mode.ToString(), _tool_context.WorkingDirectory, sessions, _session_id);

        // First-launch hint: no model configured yet. The dispatcher gates
        // prompts until one is chosen, so say so up front.
        if (_chat_client_holder is { Current: null })
            _renderer.WriteSystemMessage("  No model configured. Run /model to choose one — prompts are gated until then.");

        if (_restored_messages is { Count: > 0 })
        {
            _renderer.WriteSessionHistory(_restored_messages);
            // Restored messages are cleared after they are replayed, so another welcome, such as
            // the one after /clear, does not show them again.
            _restored_messages = null;
        }
    }

    /// <summary>
    /// Bridge the permission request to the shared <see cref="PermissionModal"/>
    /// and route the input loop through <see cref="ModalCoordinator.RunAsync{T}"/>.
    /// </summary>
    private async Task<PermissionChoice> HandlePermissionRequestAsync(string tool_name, string display, string[] patterns)
    {
        // Anchor to the run token so a cancelled run dismisses the prompt.
        CancellationToken token = _agent_run.CurrentToken;

        // The prompt runs through the coordinator, so keys go to the modal until it closes.
        var modal = new PermissionModal(tool_name, display, patterns);

        PermissionChoice result = await _modal_coordinator.RunAsync(_sink!, modal, token);

        // The check runs after the modal returns, so a cancel is reported even though the modal's
        // own choice is still returned.
        if (token.IsCancellationRequested)
            _renderer.WriteSystemMessage("Cancelled by user.");

        return result;
    }

    /// <summary>
    /// Bridge the OnAskUser callback to the shared <see cref="AskUserModal"/>
    /// via the editor-backed modal path.
    /// </summary>
    private async Task<string> HandleAskUserAsync(string question, CancellationToken cancellation_token)
    {
        // Anchor to whichever signal fires first: the caller's token or
        // the current run being cancelled.
        var modal = new AskUserModal(question);
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation_token, _agent_run.CurrentToken);

        // The linked source is disposed when this method returns, so the modal only sees
        // cancellation that fires while it is open. Either the caller's token or a cancelled run
        // ends the editor-backed prompt.
        return await _modal_coordinator.RunEditorAsync(modal, _editor, _renderer, linked.Token).ConfigureAwait(false);
    }

    private void HandleCtrlC()
    {
        int queued_now = Interlocked.CompareExchange(ref _queued_count, 0, 0);
        // The controller decides whether Ctrl+C cancels a run, arms the exit or exits. This method
        // only writes out its outcome.
        CtrlCOutcome outcome = _agent_run.HandleCtrlC(queued_now);

        switch (outcome.Action)
        {
            case CtrlCAction.CancelRunQueued:
                _renderer.WriteSystemMessage($"Cancelled. Running next queued message ({outcome.PendingQueueCount} in queue).");
                break;
            case CtrlCAction.CancelRunIdle:
                _renderer.WriteSystemMessage("Cancelled. Press Ctrl+C again to exit.");
                break;
            case CtrlCAction.Exit:
                // Surface a final blank line so the terminal prompt
                // doesn't smash into the last rendered row when Spectre
                // tears down the LiveDisplay.
                _renderer.WriteBlankLine();
                break;
            case CtrlCAction.ArmExit:
                _renderer.WriteSystemMessage("");
                _renderer.WriteSystemMessage("Press Ctrl+C again to exit.");
                break;
        }
    }

    private void CyclePermissionMode()
    {
        // Shift+Tab cycles Default, AcceptEdits, Plan, Auto and back to Default. Any unlisted value
        // resets to Default.
        PermissionMode new_mode = _current_mode switch
        {
            PermissionMode.Default => PermissionMode.AcceptEdits,
            PermissionMode.AcceptEdits => PermissionMode.Plan,
            PermissionMode.Plan => PermissionMode.Auto,
            PermissionMode.Auto => PermissionMode.Default,
            _ => PermissionMode.Default,
        };

        ApplyMode(new_mode);
        _renderer.WriteSystemMessage($"Mode: {new_mode}");
    }

    /// <summary>
    /// Single source of truth for mode: writes <c>_current_mode</c> AND
    /// pushes it through to <c>_agent_loop.CurrentPermissionMode</c> +
    /// <c>IsPlanMode</c>, and to the TUI tool context, whose copy the permission checks read.
    /// Both <c>CyclePermissionMode</c> (Shift+Tab)
    /// and the slash-command <c>result.NewMode</c> path route through
    /// here so they can't drift apart.
    /// </summary>
    internal void ApplyMode(PermissionMode mode)
    {
        _current_mode = mode;
        _agent_loop.CurrentPermissionMode = mode;
        // Plan mode is held both as the mode and as a separate flag on the loop. Setting them
        // together here keeps them from disagreeing.
        _agent_loop.IsPlanMode = mode == PermissionMode.Plan;
        if (_tool_context is TuiToolContext tui_context)
            (tui_context.CurrentPermissionMode, tui_context.IsPlanMode) = (mode, _agent_loop.IsPlanMode);
    }

    /// <summary>
    /// Terminal width as measured by <see cref="MarkupMeasure"/>.
    /// </summary>
    private static int SafeWindowWidth() => MarkupMeasure.TerminalWidth();

    private static int SafeWindowHeight()
    {
        try
        {
            int h = System.Console.WindowHeight;
            // Zero or negative sizes and an exception from the console, such as when output is
            // redirected, all fall back to 24 rows.
            return h > 0 ? h : 24;
        }
        catch
        {
            return 24;
        }
    }

    /// <summary>
    /// AlreadyRendered marks input that was echoed when it was submitted, so it must not be echoed
    /// again when it runs.
    /// </summary>
    internal readonly record struct QueuedInput(string Text, bool AlreadyRendered);
}
