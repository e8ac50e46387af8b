using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CyvaZa.Acp.Context;
using CyvaZa.Acp.Protocol;
using CyvaZa.Acp.Tools;
using CyvaZa.Core.Agent;
using CyvaZa.Core.Config;
using CyvaZa.Core.Hooks;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;
using CyvaZa.Core.Providers.Middleware;
using CyvaZa.Core.Session;
using CyvaZa.Core.SubAgents;
using CyvaZa.Core.Tools;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace CyvaZa.Acp.Server;

/// <summary>
/// Agent-side ACP-over-stdio server wire-compliant with the Agent Client Protocol spec.
/// This is surfaced by `cyvaza --acp` and wound up inside an IDE (via a thin
/// TS provider extension) so users can chat directly in their editor.
///
/// - initialize                   → handshake
/// - session/new                  → fresh session in a working dir
/// - session/prompt               → run agent loop, stream session/update notifications, return stopReason
/// - session/cancel               → request cancellation
/// - session/set_mode             → switch permission mode
/// - $/cancel_request             → cancel an in-flight reverse call
/// - session/request_permission   → REVERSE CALL: agent → client to ask for approval
/// </summary>
public sealed class AcpServer : IAsyncDisposable, IFileFetcher
{
    public const int ProtocolVersion = 1;
    /// <summary>
    /// Equals <see cref="ProtocolVersion"/> so the advertised minimum and the
    /// highest-supported version are the same integer.
    /// </summary>
    public const int MinProtocolVersion = ProtocolVersion;
    public const string AgentName = "cyvaza";
    /// <summary>Kept in lock-step with the parent csproj's Version element.</summary>
    public const string AgentVersion = "1.0.0";

    // ──── AUTH ────
    public const string TerminalAuthMethodId = "terminal-setup";
    public const string EnvVarAuthMethodId = "env-var-keys";

    // ──── JSON-RPC error codes ────
    private const int JsonRpcInvalidRequest = (int)StreamJsonRpc.Protocol.JsonRpcErrorCode.InvalidRequest;
    private const int JsonRpcInvalidParams = (int)StreamJsonRpc.Protocol.JsonRpcErrorCode.InvalidParams;

    private readonly CyvaZaConfig _config;
    private readonly string _default_model;
    private readonly IChatClientFactory _client_factory;
    private readonly ILoggerFactory _logger_factory;
    private readonly string _default_working_directory;
    private readonly IPermissionRulePersister? _rule_persister;
    private readonly string? _run_log_dir;
    private readonly IProviderModelCatalog? _model_catalog;
    /// <summary>One for the whole connection, as in the TUI, so an "always allow" chosen in one
    /// session holds in the sessions opened after it.</summary>
    private readonly PermissionEvaluator _permission_evaluator;
    private readonly AcpCapabilities _capabilities = new();
    private readonly ConcurrentDictionary<string, AcpSession> _sessions = new();
    private readonly SqliteSessionStore _session_store = new();
    /// <summary>
    /// Capacity is 1000 with DropOldest. The 1001st pending update evicts the oldest queued one
    /// instead of blocking, so writers never wait on a slow client. SingleReader matches the one
    /// pump task, while many sessions may write at once.
    /// </summary>
    private readonly Channel<SessionUpdateParams> _notification_channel = Channel.CreateBounded<SessionUpdateParams>(
        new BoundedChannelOptions(1000)
            {
                            SingleReader = true, SingleWriter = false,
                            FullMode = BoundedChannelFullMode.DropOldest
            });

    // ──── REVERSE-CALL ID + CANCELLATION REGISTRY ────
    // Every agent → client request carries an integer id. While the call is in
    // flight its CancellationTokenSource is recorded here so an inbound
    // $/cancel_request can flip it and the pending invocation unwinds cleanly.
    private long _next_reverse_call_id;
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _pending_reverse_calls = new();

    private JsonRpc? _rpc;
    private LoggingMessageHandler? _rpc_logging_handler;
    private Task? _notification_pump_task;
    /// <summary>
    /// Updates accepted by the channel and updates the pump has finished with. A session/prompt
    /// reply ends the turn for the client, so it waits until the second count reaches the first:
    /// updates that arrive after the reply would be shown outside their turn, or dropped.
    /// </summary>
    private long _notifications_queued;
    private long _notifications_done;
    private CancellationTokenSource? _pump_cts;
    private readonly ILogger<AcpServer> _logger;

    // ──── SESSION/LIST PAGINATION ────
    private const int SessionListPageSize = 50;

    public AcpServer(CyvaZaConfig config, IChatClientFactory client_factory, ILoggerFactory logger_factory, string default_working_directory, IPermissionRulePersister? rule_persister = null, string? run_log_dir = null, IProviderModelCatalog? model_catalog = null)
    {
        _config = config;
        // Construction fails before any RPC is opened when no default model is configured. Every
        // session and the image capability in initialize depend on this value.
        _default_model = config.DefaultModel
            ?? throw new InvalidOperationException("AcpServer requires CyvaZaConfig.DefaultModel to be set. Run `cyvaza --setup` or set DefaultModel in ~/.cyvaza/config.json before launching --acp mode.");
        _client_factory = client_factory;
        _logger_factory = logger_factory;
        _default_working_directory = default_working_directory;
        _rule_persister = rule_persister;
        _run_log_dir = run_log_dir;
        _model_catalog = model_catalog;
        _permission_evaluator = new PermissionEvaluator(config.PermissionRules);
        _logger = logger_factory.CreateLogger<AcpServer>();
    }

    public AcpCapabilities Capabilities => _capabilities;

    /// <summary>
    /// Look up an in-memory <see cref="AcpSession"/> by session id. Used by
    /// <see cref="AcpToolContext"/> to register permission waits that session/cancel aborts. Returns
    /// <c>false</c> when the session has been closed or was never opened against this server.
    /// </summary>
    internal bool TryGetSession(string session_id, out AcpSession session) => _sessions.TryGetValue(session_id, out session!);

    /// <summary>
    /// Main loop: stdio ACP transport. Process stdin/stdout via JSON-RPC.
    /// </summary>
    public Task RunAsync(CancellationToken cancellation_token)
    {
        // For stdio transport, use System.Console streams
        var input_stream = System.Console.OpenStandardInput();
        var output_stream = System.Console.OpenStandardOutput();

        return RunAsync(input_stream, output_stream, cancellation_token);
    }

    internal async Task RunAsync(Stream input_stream, Stream output_stream, CancellationToken cancellation_token)
    {
        var formatter = new SystemTextJsonFormatter();
        // Null properties are left out of every frame. Fields such as Optional: null on the
        // Anthropic key entry, or Status: null on progress updates, are omitted rather than sent
        // as explicit nulls.
        formatter.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;

        // Messages are newline-delimited JSON, one per line, on standard output. Anything else
        // written to standard output would be read by the client as a frame.
        var handler = new NewLineDelimitedMessageHandler(output_stream, input_stream, formatter);

        // When a run log directory is given we wrap the handler so every JSON-RPC frame
        // the agent sends or receives lands in <run_log_dir>/acp.log.
        IJsonRpcMessageHandler active_handler = handler;
        if (_run_log_dir is not null)
        {
            // The logging handler wraps the transport handler, so it sees frames in both
            // directions.
            _rpc_logging_handler = new LoggingMessageHandler(handler, Path.Combine(_run_log_dir, "acp.log"));
            active_handler = _rpc_logging_handler;
        }
        // The target is added with single-object parameter deserialization. Each handler receives
        // the whole params object as its one parameter, plus an optional CancellationToken tied to
        // the inbound request.
        _rpc = new AcpJsonRpc(active_handler, this);

        // Register the server as a local RPC target. All public methods on this type are
        // exposed as RPC methods; the target's return values are returned via JSON-RPC,
        // and notifications (void/Task) are sent as fire-and-forget messages.
        _rpc.AddLocalRpcTarget(this, new JsonRpcTargetOptions
        {
            UseSingleObjectParameterDeserialization = true,
        });

        _logger.LogInformation("ACP server initializing JSON-RPC on stdio");

        _rpc.StartListening();

        // Start notification pump to send session/update messages
        _pump_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation_token);
        // CancellationToken.None means the pump task is started even if the host token is already
        // cancelled. The pump then stops through its own linked token.
        _notification_pump_task = Task.Run(() => DrainNotificationsAsync(_pump_cts.Token), CancellationToken.None);

        _logger.LogInformation("ACP server started, listening on stdio");

        // Wait for cancellation request and JSON-RPC completion
        var completion_tcs = new TaskCompletionSource();
        // Host cancellation ends the wait below with OperationCanceledException, which is logged
        // as a normal shutdown.
        cancellation_token.Register(() => completion_tcs.TrySetCanceled());

        _rpc.Disconnected += (_, args) =>
        {
            _logger.LogWarning("ACP JSON-RPC disconnected: reason={Reason}, description={Description}", args.Reason, args.Description);
            if (args.Exception is not null)
                _logger.LogWarning(args.Exception, "ACP disconnect exception details");

            // Drain any sessions that are still live.
            foreach (var session in _sessions.Values)
            {
                // The event handler is synchronous, so disposal is started and not awaited. This
                // catch only sees exceptions raised synchronously.
                try { _ = session.DisposeAsync(); }
                catch (Exception ex) { _logger.LogDebug(ex, "Error disposing session on disconnect"); }
            }
            _sessions.Clear();
            // TrySetResult because host cancellation may already have completed the source.
            completion_tcs.TrySetResult();
        };

        try
        {
            await completion_tcs.Task;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("ACP server shutting down");
        }
        finally
        {
            // Signal the notification pump to stop and wait for it to flush
            _notification_channel.Writer.TryComplete();
            _pump_cts?.Cancel();
            if (_notification_pump_task is not null)
            {
                try { await _notification_pump_task; }
                catch (OperationCanceledException) { /* expected */ }
            }
        }
    }

    // ──── ACP METHODS (all intrinsics via JSON-RPC) ────

    /// <summary>
    /// initialize(params) → InitializeResult
    /// Handshake: exchange supported versions + capabilities.
    /// ACP initialize is the first JSON-RPC call; we advertise what we support.
    /// </summary>
    [JsonRpcMethod("initialize")]
    public InitializeResult HandleInitialize(InitializeParams init_params)
    {
        // Recorded first because BuildSession's tool routing and session/prompt's file fetching
        // both read these capabilities.
        _capabilities.SetClientCapabilities(init_params.ClientCapabilities);

        _logger.LogInformation(
            "ACP initialize: client={Name} v{Version}, requestedProtocol={Proto}",
            init_params.ClientInfo?.Name, init_params.ClientInfo?.Version, init_params.ProtocolVersion);

        // Prefer the client's requested version when it falls within our supported range, otherwise clamp to our max.
        var agreedVersion = Math.Min(init_params.ProtocolVersion, ProtocolVersion);
        // Worked example: a client asking for 2 gets min(2, 1) = 1 and is accepted. A client
        // asking for 0 gets 0, which is below 1 and is rejected with InvalidParams. Only version 1
        // is ever agreed.
        if (agreedVersion < ProtocolVersion)
            throw new LocalRpcException(
                $"Client protocol version {init_params.ProtocolVersion} is below the minimum supported {ProtocolVersion}."
            )
            {
                ErrorCode = JsonRpcInvalidParams,
            };

        // Image support is derived from the default model and its configured info for the whole
        // connection. The client's _meta is echoed back unchanged.
        return new InitializeResult(
            agreedVersion,
            new AgentInfo(AgentName, "CyvaZa", AgentVersion),
            new AgentCapabilities(
                LoadSession: true,
                PromptCapabilities: new PromptCapabilities(
                    Image: ModelInfoResolver.Resolve(_default_model, ConfiguredModel(_default_model)).SupportsVision == true,
                    Audio: false,
                    EmbeddedContext: true),
                McpCapabilities: new McpCapabilities(Http: false, Sse: false),
                SessionCapabilities: new Protocol.SessionCapabilities(
                    new EmptyCapability(),
                    new EmptyCapability(),
                    new EmptyCapability(),
                    new EmptyCapability())),
            // authMethods: two options the IDE can present. The terminal-setup
            // path spawns `cyvaza --setup`, which walks the user through
            // provider + API key configuration in an interactive TUI. The
            // env-var-keys path just expects the agent process to be launched with
            // the corresponding ANTHROPIC_API_KEY / OPENAI_API_KEY already exported,
            // so no interactive step is needed.
            new[]
            {
                new AuthMethod(
                    Id: EnvVarAuthMethodId,
                    Type: "env_var",
                    Name: "API Keys",
                    Description: "Provide provider API keys that the agent reads as environment variables.",
                    Vars: new[]
                    {
                        new AuthEnvVarEntry(
                            Name: "ANTHROPIC_API_KEY",
                            Label: "Anthropic API Key",
                            Secret: true,
                            Optional: null),
                        new AuthEnvVarEntry(
                            Name: "OPENAI_API_KEY",
                            Label: "OpenAI API Key",
                            Secret: true,
                            Optional: true),
                        new AuthEnvVarEntry(
                            Name: "AZURE_OPENAI_API_KEY",
                            Label: "Azure OpenAI API Key",
                            Secret: true,
                            Optional: true),
                        new AuthEnvVarEntry(
                            Name: "OLLAMA_HOST",
                            Label: "Ollama Host (e.g. http://localhost:11434)",
                            Secret: false,
                            Optional: true),
                    },
                    Link: "https://console.anthropic.com/settings/keys"),
                new AuthMethod(
                    Id: TerminalAuthMethodId,
                    Type: "terminal",
                    Name: "Interactive setup",
                    Description: "Run the setup wizard in a terminal to configure API keys and preferences.",
                    Vars: null,
                    Link: null),
            },
            init_params.Meta);
    }

    /// <summary>
    /// <c>authenticate(AuthenticateParams) → AuthenticateResult</c>.
    ///
    /// Per the Agent Client Protocol spec, when <c>session/new</c> rejects with
    /// <c>AUTH_REQUIRED</c> the client invokes this method to satisfy whatever the agent
    /// advertised in <see cref="HandleInitialize">initialize.authMethods</see>. For the
    /// terminal-setup method the agent doesn't run the wizard itself — the wizard is an
    /// interactive TUI that requires a real terminal. Instead the agent verifies that some
    /// provider key or user config is present and re-affirms that new sessions can be
    /// opened. If the user has nothing configured yet — no config file, no env vars — we
    /// surface a human-readable error so the IDE can show it.
    ///
    /// Two methods are advertised so we only accept the IDs we actually declared.
    /// Unknown IDs return an error rather than silently accepting so the IDE doesn't
    /// assume an auth path that didn't materialize.
    /// </summary>
    [JsonRpcMethod("authenticate")]
    public AuthenticateResult HandleAuthenticate(AuthenticateParams auth_params)
    {
        // Method ids are compared ordinally and case-sensitively against the two advertised ids.
        // Both methods then go through the same credential check, and neither stores anything.
        if (auth_params.MethodId != TerminalAuthMethodId && auth_params.MethodId != EnvVarAuthMethodId)
            throw new LocalRpcException($"Unsupported auth method '{auth_params.MethodId}'.")
            {
                ErrorCode = JsonRpcInvalidParams,
            };

        // Either a provider key in the environment or a persisted config file is enough
        // to spin up a chat client; if neither is available, surface a clear error so the
        // IDE can prompt the user instead of failing on the next session/new.
        if (!HasAnyProviderKey())
            throw new LocalRpcException("No provider credentials found. Set ANTHROPIC_API_KEY / OPENAI_API_KEY, or run `cyvaza setup`.")
            {
                ErrorCode = JsonRpcInvalidRequest,
            };

        return new AuthenticateResult();
    }

    /// <summary>session/new(params) → SessionNewResult</summary>
    [JsonRpcMethod("session/new")]
    public async Task<SessionNewResult> HandleSessionNew(SessionNewParams session_params, CancellationToken cancellation_token)
    {

        // Per spec, cwd should be an absolute path — but IDEs aren't always good at
        // following that. We pass it through rather than rejecting, since the agent harness
        // already prefers absolute paths in its own tool layer.
        WarnIfMcpServersIgnored(session_params.McpServers);

        // The record is persisted before the in-memory session is built, so the id already exists
        // in the store when BuildSession registers it.
        var session_record = await _session_store.CreateSessionAsync(session_params.WorkingDirectory, _default_model, cancellation_token);
        var session = BuildSession(session_record, session_params.WorkingDirectory, restoredMessages: null, additional_directories: session_params.AdditionalDirectories);

        _logger.LogInformation("Session created: {SessionId} in {Dir}", session_record.Id, session_params.WorkingDirectory);

        // These updates go through the channel and pump, separately from the response to this
        // request.
        EmitAvailableCommands(session_record.Id);
        EmitCurrentMode(session_record.Id, session.CurrentPermissionMode);

        return new SessionNewResult(
            SessionId: session_record.Id,
            Modes: BuildModeState(session.CurrentPermissionMode),
            ConfigOptions: await BuildConfigOptionsAsync(session.CurrentPermissionMode, session.CurrentModel).ConfigureAwait(false),
            Meta: session_params.Meta);
    }

    /// <summary>session/load(params) → SessionLoadResult</summary>
    /// <remarks>
    /// Rebuilds the per-session AcpSession from the persisted SessionRecord + conversation
    /// history. History is streamed back to the client as <c>session/update</c> notifications
    /// (user/assistant text chunks, tool calls, tool results) so IDE transcript panels render
    /// the resumed conversation. The agent also re-emits the slash command list and the current
    /// permission mode so the IDE chrome comes back in lock-step.
    /// </remarks>
    [JsonRpcMethod("session/load")]
    public async Task<SessionLoadResult> HandleSessionLoad(SessionLoadParams load_params, CancellationToken cancellation_token)
    {
        // For an id the store does not know, this creates a session under that id instead of
        // failing.
        var session = await LoadOrResumeAsync(load_params.SessionId, load_params.WorkingDirectory, load_params.McpServers, cancellation_token, load_params.AdditionalDirectories);

        return new SessionLoadResult(
            Modes: BuildModeState(session.CurrentPermissionMode),
            ConfigOptions: await BuildConfigOptionsAsync(session.CurrentPermissionMode, session.CurrentModel).ConfigureAwait(false),
            Meta: load_params.Meta);
    }

    /// <summary>session/resume(params) → SessionResumeResult</summary>
    /// <remarks>
    /// Same load path as <see cref="HandleSessionLoad"/>, history replay included; the
    /// response carries config + modes only.
    /// </remarks>
    [JsonRpcMethod("session/resume")]
    public async Task<SessionResumeResult> HandleSessionResume(SessionResumeParams resume_params, CancellationToken cancellation_token)
    {
        var session = await LoadOrResumeAsync(resume_params.SessionId, resume_params.WorkingDirectory, resume_params.McpServers, cancellation_token, resume_params.AdditionalDirectories);

        return new SessionResumeResult(
            Modes: BuildModeState(session.CurrentPermissionMode),
            ConfigOptions: await BuildConfigOptionsAsync(session.CurrentPermissionMode, session.CurrentModel).ConfigureAwait(false));
    }

    /// <summary>
    /// Shared resume path for <c>session/load</c> and <c>session/resume</c>. When the store
    /// has no session for the id we create a fresh session with the same id and emit a single
    /// informational notice, so a stale id can't trip an IDE restart loop.
    /// </summary>
    private async Task<AcpSession> LoadOrResumeAsync(string session_id, string working_directory, McpServerConfig[]? mcp_servers, CancellationToken cancellation_token, string[]? additional_directories = null)
    {
        WarnIfMcpServersIgnored(mcp_servers);

        SessionRecord? session_record;
        var auto_created = false;

        session_record = await _session_store.GetSessionAsync(session_id, cancellation_token);
        if (session_record is null)
        {
            _logger.LogWarning(
                "session/load for unknown id {SessionId} — auto-creating an empty session to avoid IDE restart loops",
                session_id);
            // The new record keeps the id the client sent, so the IDE's reference to it stays
            // valid for later prompts.
            session_record = await _session_store.CreateSessionWithIdAsync(session_id, working_directory, _default_model, cancellation_token);
            auto_created = true;
        }

        // An auto-created session has nothing stored, so the store read is skipped and replay
        // sends nothing.
        IReadOnlyList<ChatMessage> messages = auto_created
            ? Array.Empty<ChatMessage>()
            : await _session_store.LoadMessagesAsync(session_id, cancellation_token);

        var session = BuildSession(session_record, working_directory, messages, additional_directories);

        // ──── HISTORY REPLAY ────
        // Stream the prior conversation as session/update notifications so IDE transcript
        // panels don't come back blank. Errors per-notification are logged and skipped so a
        // single bad message can't fail the whole load.
        //
        // Bound the replay by the caller's <paramref name="cancellation_token"/> and a hard
        // 30 s timeout so a flaky IDE that stops reading our notifications can't keep the
        // agent hung indefinitely. We combine the two with a linked CTS so both cancellation
        // sources are honored.
        using var replay_cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The 30-second budget covers the whole replay, not each notification. A cancellation
        // raised during replay propagates out of session/load as an error. By then BuildSession
        // has already built and registered the session.
        using var replay_linked_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation_token, replay_cts.Token);
        await ReplayHistoryAsync(session.SessionId, messages, replay_linked_cts.Token);

        // ──── AUTO-CREATED FALLBACK NOTICE ────
        // User-visible breadcrumb so the IDE transcript panel explains the silent switch
        // instead of just starting fresh with no context.
        if (auto_created)
        {
            // Goes through the channel and pump, unlike the replay frames above, which were sent
            // directly.
            EnqueueNotification(new SessionUpdateParams(
                SessionId: session.SessionId,
                Update: new AgentMessageChunkUpdate(
                    Content: new TextContentBlock("(Note: prior session was not found on this agent — starting fresh.)"))));
        }

        EmitAvailableCommands(session.SessionId);
        EmitCurrentMode(session.SessionId, session.CurrentPermissionMode);

        _logger.LogInformation(
            "Session {Action}: {SessionId} ({MessageCount} messages replayed)",
            auto_created ? "auto-created" : "loaded",
            session_id,
            messages.Count);

        return session;
    }

    /// <summary>session/list(params) → SessionListResult</summary>
    /// <remarks>
    /// Page size is fixed at <see cref="SessionListPageSize"/> (50); paging goes through the
    /// opaque cursor string.
    /// </remarks>
    [JsonRpcMethod("session/list")]
    public async Task<SessionListResult> HandleSessionList(SessionListParams list_params, CancellationToken cancellation_token)
    {
        var page = await _session_store.ListSessionsAsync(list_params.WorkingDirectory, SessionListPageSize, list_params.Cursor, cancellation_token);

        // UpdatedAt uses the round-trip "o" format: ISO 8601 with fractional seconds and offset
        // information.
        var session_infos = page.Sessions
            .Select(r => new SessionInfo(
                SessionId: r.Id,
                WorkingDirectory: r.WorkingDirectory,
                Title: r.Title,
                UpdatedAt: r.LastActiveAt.ToString("o")))
            .ToArray();

        return new SessionListResult(session_infos, page.NextCursor);
    }

    /// <summary>
    /// Assemble the SessionModeState block surfaced by session/new / session/load /
    /// session/resume responses. Single catalog source means a new permission mode lands
    /// in IDE pickers automatically.
    /// </summary>
    private static SessionModeState BuildModeState(PermissionMode current_mode) =>
        new(
            CurrentModeId: AcpModeCatalog.ToAcpId(current_mode),
            AvailableModes: AcpModeCatalog.AvailableModes);

    /// <summary>
    /// Build the full set of ACP configOptions for the given session state.
    /// Per ACP spec, this replaces (not merges with) all prior configOptions in IDE clients.
    /// So every surface must include the complete list, not just the one that changed.
    /// </summary>
    private async Task<SessionConfigOption[]> BuildConfigOptionsAsync(PermissionMode current_mode, string current_model_id, int thinking_budget = 0)
    {
        // Discover AI gateway models for the picker: we pass them to the catalog
        // so the model picker includes gateway models alongside native ones.
        IReadOnlyList<string> gateway_models = await FetchGatewayModelsAsync().ConfigureAwait(false);

        // Initial capacity covers the mode and model entries. The thought-level entry, when
        // advertised, grows the list to three.
        var options = new List<SessionConfigOption>(2)
        {
            AcpModeCatalog.BuildModeConfigOption(current_mode),
            AcpModelCatalog.BuildModelConfigOption(current_model_id, _config, gateway_models),
        };

        // thought-level is only relevant for thinking-capable models — emit it only when the
        // current model supports thinking tokens. This avoids showing a no-op slider on
        // gemini-flash-lite and similar fast models.
        if (AcpThoughtLevelCatalog.ShouldAdvertise(current_model_id))
        {
            // Callers that omit the budget get the level for 0 tokens. session/new, session/load
            // and session/resume pass none.
            var current_level = AcpThoughtLevelCatalog.FromBudgetTokens(thinking_budget);
            options.Add(AcpThoughtLevelCatalog.BuildConfigOption(current_level));
        }

        return options.ToArray();
    }

    /// <summary>
    /// Build a full config_option_update snapshot for a session. BuildConfigOptionsAsync *replaces*
    /// (not merges with) prior configOptions, so every mutation notification must include the complete
    /// list or older clients silently revert to defaults on the next render.
    /// </summary>
    private async Task<ConfigOptionUpdate> BuildConfigOptionUpdateAsync(AcpSession session)
    {
        var options = await BuildConfigOptionsAsync(session.CurrentPermissionMode, session.CurrentModel, session.ThinkingBudgetTokens).ConfigureAwait(false);

        return new ConfigOptionUpdate(options);
    }

    private async Task<IReadOnlyList<string>> FetchGatewayModelsAsync()
    {
        if (_model_catalog is null)
            return Array.Empty<string>();
        try
        {
            // Filter to AI gateway models only — the main /model picker already shows native
            // Anthropic/OpenAI/Ollama models; duplicating them here just wastes dropdown space.
            var all = await _model_catalog.ListAsync(CancellationToken.None).ConfigureAwait(false);
            // The prefix match is case-insensitive. The catalog call uses CancellationToken.None,
            // so the request's token cannot cut it short.
            return all.Where(id => id.StartsWith("lr-ai-gateway/", StringComparison.OrdinalIgnoreCase)).ToArray();
        }
        // Broad except is intentional here: catalog hits are best-effort (HTTP to the
        // gateway, provider-specific 401s / rate limits) and a failure must not crash the IDE
        // handler. We log a warning and return an empty list rather than losing the whole
        // response.
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to discover gateway models for ACP config options.");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Walk the persisted ChatMessage list and reemit each block as the matching ACP
    /// session/update notification. Text → AgentMessageChunk (or UserMessageChunk for
    /// user role), user image → UserMessageChunk with an image block, function call →
    /// ToolCall, tool result → ToolCallProgress. Other content is skipped.
    /// </summary>
    private async Task ReplayHistoryAsync(string session_id, IReadOnlyList<ChatMessage> messages, CancellationToken cancellation_token)
    {
        if (_rpc is null)
            return;

        // MessageId groups streamed AgentMessageChunkUpdate frames into a single assistant
        // turn so IDE clients can de-dupe chunks across the same assistant message. A fresh
        // GUID per ChatMessage keeps consecutive assistant messages distinct.
        var current_message_id = Guid.NewGuid().ToString();

        foreach (var message in messages)
        {
            // The stored history starts with the system prompt, which is no part of the
            // conversation the transcript shows; nor are XML mode's tool results, stored as a user
            // message.
            if (message.Role == ChatRole.System || (message.Role == ChatRole.User && message.Text.StartsWith("[Tool Results]")))
                continue;

            // Start a fresh message-id group whenever a new ChatMessage arrives so the
            // assistant's tool-call/text/result chain replays under its own logical turn.
            current_message_id = Guid.NewGuid().ToString();

            foreach (var content in message.Role == ChatRole.Assistant ? ToolCallXmlParser.SplitContents(message.Contents) : message.Contents)
            {
                SessionUpdate? update = null;
                switch (content)
                {
                    // Null or empty text is skipped rather than sent as an empty chunk.
                    case Microsoft.Extensions.AI.TextContent text when text.Text is { Length: > 0 } run_text:
                        update = message.Role == ChatRole.User
                            ? new UserMessageChunkUpdate(new TextContentBlock(run_text), current_message_id)
                            : new AgentMessageChunkUpdate(new TextContentBlock(run_text), current_message_id);
                        break;

                    // Images replay only for user messages. Image data on other roles, and
                    // non-image data, match no case and are skipped.
                    case DataContent data when message.Role == ChatRole.User && data.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase):
                        update = new UserMessageChunkUpdate(
                            new ImageContentBlock(
                                Convert.ToBase64String(data.Data.Span, Base64FormattingOptions.None),
                                data.MediaType,
                                Uri: null),
                            current_message_id);
                        break;

                    case FunctionCallContent fc:
                        // Arguments that cannot be serialized give a null raw input. The call is
                        // still replayed, with null passed for the title and location input.
                        var raw_input = SerializeFunctionArguments(fc.Arguments);
                        update = new ToolCallStartUpdate(
                            ToolCallId: fc.CallId,
                            Title: AcpSession.BuildTitle(fc.Name, raw_input),
                            Kind: AcpToolKindMap.ForToolName(fc.Name),
                            // Completed status for every replayed tool_call — they're
                            // history, not in-flight, so any UI that renders a spinner
                            // should omit it.
                            Status: "completed",
                            RawInput: raw_input,
                            Locations: AcpSession.ExtractLocations(fc.Name, raw_input));
                        // New assistant turn must start a new message-id group so the result
                        // update below can't accidentally coalesce into the same logical message.
                        current_message_id = Guid.NewGuid().ToString();
                        break;

                    case FunctionResultContent fr:
                        // A null result replays as an empty text block, so the tool call still
                        // closes with status completed.
                        var text_result = fr.Result?.ToString() ?? string.Empty;
                        update = new ToolCallProgressUpdate(
                            ToolCallId: fr.CallId,
                            Status: "completed",
                            Title: null,
                            Kind: null,
                            Content: new Protocol.ToolCallContent[] { new ContentToolCallContent(new TextContentBlock(text_result)) },
                            Locations: null,
                            RawInput: null,
                            RawOutput: null);
                        break;
                }
                // Skipped content never reaches the cancellation check below, so cancellation is
                // only observed after an update has been sent.
                if (update is null)
                    continue;

                try
                {
                    // Replay sends directly through the RPC and awaits each update instead of
                    // using the bounded channel. A long transcript therefore cannot evict queued
                    // updates under DropOldest, and each frame is written before the next one is
                    // built.
                    await _rpc.NotifyWithParameterObjectAsync("session/update", new SessionUpdateParams(session_id, update));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Failed to replay session/update during session/load");
                }
                // Honor cancellation between notifications so the IDE can abort a runaway
                // replay (large history + slow reader). Throwing here lets the caller
                // unwind cleanly instead of leaving an agent loop hung mid-stream.
                cancellation_token.ThrowIfCancellationRequested();
            }
        }
    }

    /// <summary>
    /// Pull a JSON object out of the SDK's loose <c>IDictionary&lt;string, object?&gt;</c>
    /// so the replayed <see cref="ToolCallStartUpdate.RawInput"/> is a real JsonElement
    /// rather than a .NET dictionary serialized via the SDK's object pass-through.
    /// Returns <c>null</c> when the arguments bag is empty or serialization fails.
    /// </summary>
    private static JsonElement? SerializeFunctionArguments(IDictionary<string, object?>? arguments)
    {
        // A null bag and an empty bag both give null, so the replayed tool call carries no
        // RawInput.
        if (arguments is null || arguments.Count == 0)
            return null;
        try
        {
            // Round-trip through System.Text.Json so any non-primitive values (nested
            // collections, custom converters) end up in a predictable wire shape.
            var json_bytes = JsonSerializer.Serialize(arguments);
            // Clone copies the root out of the document, which is disposed at the end of this
            // scope. The returned element stays valid after that.
            using var doc = JsonDocument.Parse(json_bytes);
            return doc.RootElement.Clone();
        }
        catch
        {
            // Any serialization failure also yields null instead of aborting the replay of the
            // whole history.
            return null;
        }
    }

    /// <summary>
    /// Enqueue an available_commands_update for a session — lets the IDE populate its
    /// "/" slash-command menu. Command list comes from SlashCommandHandler.Commands so adding
    /// a new slash command over there lights it up here automatically. Commands with
    /// <c>ExposeToIde=false</c> are filtered out.
    /// </summary>
    private void EmitAvailableCommands(string session_id)
    {
        // TrimStart removes every leading slash, so "/cost" is advertised as "cost".
        var commands = SlashCommandHandler.Commands
            .Where(c => c.ExposeToIde)
            .Select(c => new AvailableCommand(c.Command.TrimStart('/'), c.Description, BuildCommandInput(c.ArgumentHint)))
            .ToArray();
        EnqueueNotification(new SessionUpdateParams(
            SessionId: session_id,
            Update: new AvailableCommandsUpdate(commands)));
    }

    /// <summary>Build the spec's <c>input</c> hint wrapper from a plain hint string. null
    /// when the command takes no inline argument so the field stays out of the JSON.</summary>
    private static JsonElement? BuildCommandInput(string? argument_hint)
    {
        if (argument_hint is null)
            return null;
        // Produces {"hint": "..."}. An empty hint still produces the object; only null leaves the
        // field out.
        return JsonSerializer.SerializeToElement(new { hint = argument_hint });
    }

    private void EmitCurrentMode(string session_id, PermissionMode mode)
    {
        EnqueueNotification(new SessionUpdateParams(
            SessionId: session_id,
            Update: new CurrentModeUpdate(AcpModeCatalog.ToAcpId(mode))));
    }

    /// <summary>session/prompt(params) → SessionPromptResult</summary>
    [JsonRpcMethod("session/prompt")]
    public async Task<SessionPromptResult> HandleSessionPrompt(SessionPromptParams prompt_params, CancellationToken cancellation_token)
    {
        // Only sessions held in memory accept prompts. A session that exists only in the store has
        // to be loaded or resumed first.
        if (!_sessions.TryGetValue(prompt_params.SessionId, out var session))
            throw new LocalRpcException($"Session not found: {prompt_params.SessionId}")
            {
                ErrorCode = JsonRpcInvalidParams,
            };

        // Resource links are resolved before anything else, so both the slash check and the chat
        // message work on the resolved blocks.
        var resolved_blocks = await AcpContentMapper.ResolveResourceLinksAsync(
            prompt_params.Prompt,
            this,
            _capabilities.HasFsRead(),
            prompt_params.SessionId,
            _config.MaxInlineFileBytes,
            cancellation_token,
            _logger);

        // Intercept "/" slash commands before the agent loop: typing "/cost" etc. must
        // NOT consume tokens or call the LLM.
        var slash_result = await TryDispatchSlashCommandAsync(session, resolved_blocks, prompt_params.MessageId, cancellation_token);
        if (slash_result is not null)
        {
            await WaitForQueuedNotificationsAsync();
            // Round-trip any client `_meta` so per-turn correlation IDs on the request side
            // are visible in the IDE response, matching the non-slash-command path below.
            return prompt_params.Meta is not null
                ? slash_result with { Meta = prompt_params.Meta }
                : slash_result;
        }

        ChatMessage user_message;
        try
        {
            // Vision support is taken from the session's current model. An ArgumentException from
            // the mapper is reported to the client as InvalidParams.
            user_message = AcpContentMapper.ToChatMessage(resolved_blocks, session.CurrentModelInfo.SupportsVision == true);
        }
        catch (ArgumentException)
        {
            throw new LocalRpcException("No usable content in prompt.")
            {
                ErrorCode = JsonRpcInvalidParams,
            };
        }

        var result = await session.RunPromptAsync(user_message, cancellation_token, prompt_params.MessageId);

        _logger.LogDebug(
            "session/prompt completed for session {SessionId}, stopReason={StopReason}",
            prompt_params.SessionId, result.StopReason);

        await WaitForQueuedNotificationsAsync();
        // Round-trip any client `_meta` so per-turn correlation IDs on the request side
        // are visible in the IDE response.
        return prompt_params.Meta is not null ? result with { Meta = prompt_params.Meta } : result;
    }


    /// <summary>
    /// Interceptor for input content bound to cyvaza slash commands. Returns a
    /// completed <see cref="SessionPromptResult"/> when the message shape matches a slash
    /// command (so <c>HandleSessionPrompt</c> short-circuits and skips the agent loop)
    /// or <c>null</c> to let the prompt flow through to the agent.
    ///
    /// Only triggered for a single-text-block prompt that starts with <c>/</c> — mixed
    /// content (text + attached file / image) always flows through to the agent so the
    /// user doesn't accidentally silence a command-shaped prefix inside an otherwise
    /// real prompt.
    /// </summary>
    private async Task<SessionPromptResult?> TryDispatchSlashCommandAsync(
        AcpSession session,
        IReadOnlyList<Protocol.ContentBlock> blocks,
        string? user_message_id,
        CancellationToken cancellation_token)
    {
        // Exactly one text block is required. For example, "/cost" sent with an attached image
        // goes to the agent unchanged.
        if (blocks.Count != 1 || blocks[0] is not TextContentBlock text_block)
            return null;

        // Surrounding whitespace is ignored, so "  /clear  " matches.
        var trimmed = text_block.Text.Trim();
        if (!trimmed.StartsWith('/'))
            return null;

        var result = SlashCommandHandler.Handle(trimmed, session.CurrentPermissionMode);

        if (result.NewMode is { } new_mode)
        {
            await session.SetModeAsync(new_mode).ConfigureAwait(false);
            // Persisted with CancellationToken.None, so the store write is not abandoned when the
            // prompt is cancelled after the in-memory switch. The stored form is the ACP wire id
            // that ResolveInitialMode reads back.
            await _session_store.UpdatePermissionModeAsync(session.SessionId, AcpModeCatalog.ToAcpId(new_mode), CancellationToken.None);
        }

        // Surface a user-visible echo of the command's output so IDE clients always see
        // feedback. We only echo when there is a non-empty notice — commands with no
        // message intentionally remain silent in the transcript.
        var sent_tail = ResolveSlashCommandNotice(trimmed, result);

        if (!string.IsNullOrEmpty(sent_tail))
        {
            EnqueueNotification(new SessionUpdateParams(
                SessionId: session.SessionId,
                Update: new AgentMessageChunkUpdate(
                    Content: new TextContentBlock(sent_tail))));
        }

        // The whole text is matched, case-insensitively: "/CLEAR" clears, "/clear now" does not.
        // The notice above is enqueued before the history is cleared.
        if (string.Equals(trimmed, "/clear", StringComparison.OrdinalIgnoreCase))
            await session.ClearMessagesAsync(cancellation_token);

        // The notice above is the user-facing reply; the response itself just closes out the turn.
        return new SessionPromptResult(StopReason: "end_turn", Usage: null, UserMessageId: user_message_id);
    }

    /// <summary>
    /// Produce the human-readable notice that the IDE surfaces as an agent message for a given
    /// slash command. A handful of commands are TUI-only and we translate their intent into IDE
    /// language so users understand why /voice didn't do anything on their side.
    /// </summary>
    private static string? ResolveSlashCommandNotice(string trimmed, SlashCommandResult result)
    {
        // Quit is normally TUI-only — serve a clarifying notice instead of silently no-op'ing.
        if (result.ShouldQuit)
            return "Quit is not available over ACP — close the IDE chat panel to disconnect.";

        // Any non-empty action is a surface-to-the-user concern: the IDE panel has no
        // equivalent of the TUI's interactive surfaces, so the notice must clearly explain
        // why the command didn't visibly do what it does in the TUI.
        if (!string.IsNullOrEmpty(result.Action))
        {
            // ShouldQuit is checked first, so its notice wins over any action. An action without
            // its own arm falls back to result.Message, which may be null; the caller then sends
            // no echo.
            return result.Action switch
            {
                "sessions" => "Use your IDE's chat sessions sidebar to switch between sessions.",
                "voice" or "tts" => "Voice/TTS are TUI-only.",
                "model" => "Switch model from the IDE's configuration picker (model configOption).",
                "cost" => "Token usage is streamed live as a usage_update — see the IDE's cost indicator.",
                "context" => "Context fill is reported as a usage_update — see the IDE's cost indicator.",
                "compact" => "Context compaction runs automatically when the window fills.",
                _ when result.Action.StartsWith("attach") => "Attach files via the IDE's file-picker — /attach is TUI-only.",
                _ when result.Action.StartsWith("resume") => "Use your IDE's chat sessions sidebar to resume — /resume is TUI-only.",
                _ => result.Message,
            };
        }
        // With no action, the handler's message is echoed as-is. Null or empty stays silent.
        return result.Message;
    }

    /// <summary>session/cancel(params)</summary>
    [JsonRpcMethod("session/cancel")]
    public void HandleSessionCancel(SessionCancelParams cancel_params)
    {
        // Unknown or already closed ids are ignored without an error.
        if (_sessions.TryGetValue(cancel_params.SessionId, out var session))
        {
            session.Cancel();
            _logger.LogInformation("Session cancelled: {SessionId}", cancel_params.SessionId);
        }
    }

    /// <summary>session/set_mode(params) → {}</summary>
    [JsonRpcMethod("session/set_mode")]
    public async Task<System.Text.Json.JsonElement> HandleSessionSetMode(SessionSetModeParams set_mode_params)
    {
        if (!_sessions.TryGetValue(set_mode_params.SessionId, out var session))
            throw new LocalRpcException($"Session not found: {set_mode_params.SessionId}")
            {
                ErrorCode = JsonRpcInvalidParams,
            };

        // FromAcpId gives null for unknown ids, which are rejected before any state changes.
        var new_mode = AcpModeCatalog.FromAcpId(set_mode_params.ModeId);
        if (new_mode is null)
        {
            throw new LocalRpcException($"Unknown modeId: {set_mode_params.ModeId}")
            {
                ErrorCode = JsonRpcInvalidParams,
            };
        }

        await session.SetModeAsync(new_mode.Value).ConfigureAwait(false);
        // The mode id is stored exactly as the client sent it. Having passed FromAcpId, it maps
        // back to the same mode on the next load.
        await _session_store.UpdatePermissionModeAsync(session.SessionId, set_mode_params.ModeId, CancellationToken.None);

        // ACP empty response object — {}
        return JsonDocument.Parse("{}").RootElement.Clone();
    }

    /// <summary>
    /// <c>session/set_config_option(sessionId, optionId, value) → {}</c>.
    /// Dispatches on <c>optionId</c> to handle permission mode, model or thought level.
    /// </summary>
    [JsonRpcMethod("session/set_config_option")]
    public async Task<System.Text.Json.JsonElement> HandleSessionSetConfigOption(SessionSetConfigOptionParams config_params)
    {
        if (!_sessions.TryGetValue(config_params.SessionId, out var session))
            throw new LocalRpcException($"Session not found: {config_params.SessionId}")
            {
                ErrorCode = JsonRpcInvalidParams,
            };

        // ── permission mode dispatch ───
        if (config_params.OptionId == "permission-mode")
        {
            // Same order as session/set_mode: validate, apply, persist. It is followed by a full
            // config snapshot, because clients replace their option list on every update.
            var new_mode = AcpModeCatalog.FromAcpId(config_params.Value);
            if (new_mode is null)
                throw new LocalRpcException($"Unknown mode value: {config_params.Value}")
                {
                    ErrorCode = JsonRpcInvalidParams,
                };

            await session.SetModeAsync(new_mode.Value).ConfigureAwait(false);
            await _session_store.UpdatePermissionModeAsync(session.SessionId, config_params.Value, CancellationToken.None);

            var config_update = await BuildConfigOptionUpdateAsync(session).ConfigureAwait(false);
            EnqueueNotification(new SessionUpdateParams(
                SessionId: session.SessionId,
                Update: config_update));

            // Clone detaches the element from the parsed document so it stays valid independently
            // of that document.
            return JsonDocument.Parse("{}").RootElement.Clone();
        }

        // ── model dispatch ───
        if (config_params.OptionId == "model")
        {
            await SwapSessionModelAsync(session, config_params.Value);
            return JsonDocument.Parse("{}").RootElement.Clone();
        }

        // ── thought-level dispatch ───
        // Store the new thinking budget on the session; a turn already in flight is not
        // changed mid-stream.
        if (config_params.OptionId == "thought-level")
        {
            if (!AcpThoughtLevelCatalog.IsValidLevel(config_params.Value))
                throw new LocalRpcException($"Unknown thought level: {config_params.Value}")
                {
                    ErrorCode = JsonRpcInvalidParams,
                };

            // The budget is kept only on the in-memory session; nothing is written to the session
            // store.
            var budget = AcpThoughtLevelCatalog.ToBudgetTokens(config_params.Value);
            session.SetThinkingBudget(budget);

            var config_update = await BuildConfigOptionUpdateAsync(session).ConfigureAwait(false);
            EnqueueNotification(new SessionUpdateParams(
                SessionId: session.SessionId,
                Update: config_update));

            return JsonDocument.Parse("{}").RootElement.Clone();
        }

        // Any other option id is rejected. Ids are compared ordinally and case-sensitively.
        throw new LocalRpcException(
            $"Unsupported optionId: {config_params.OptionId}")
        {
            ErrorCode = JsonRpcInvalidParams,
        };
    }

    /// <summary>session/close(params)</summary>
    [JsonRpcMethod("session/close")]
    public async Task HandleSessionClose(SessionCloseParams close_params)
    {
        // Only the in-memory session is dropped. The stored record and history stay, so the id can
        // be loaded later. Unknown ids are a no-op.
        if (_sessions.TryRemove(close_params.SessionId, out var session))
        {
            await session.DisposeAsync();
            _logger.LogInformation("Session closed: {SessionId}", close_params.SessionId);
        }
    }

    /// <summary>
    /// session/delete(sessionId) → record removal from persistent store.
    /// Disposes the session if currently open.
    /// </summary>
    [JsonRpcMethod("session/delete")]
    public async Task HandleSessionDelete(SessionDeleteParams delete_params)
    {
        if (_sessions.TryRemove(delete_params.SessionId, out var session))
            await session.DisposeAsync();

        // Runs whether or not the session was open, so sessions that exist only in the store can
        // be deleted too.
        await _session_store.DeleteSessionAsync(delete_params.SessionId, CancellationToken.None);
        _logger.LogInformation("Session deleted: {SessionId}", delete_params.SessionId);
    }

    /// <summary>
    /// session/fork(params) → SessionForkResult.
    /// Creates a new session that copies the source session's conversation history.
    /// The fork gets its own session ID and its own copy of the message log.
    /// </summary>
    [JsonRpcMethod("session/fork")]
    public async Task<SessionForkResult> HandleSessionFork(SessionForkParams fork_params, CancellationToken cancellation_token)
    {
        // The source must be open in this process, but its history is read from the store, not
        // from the live loop.
        if (!_sessions.TryGetValue(fork_params.SessionId, out var source_session))
            throw new LocalRpcException($"Source session not found: {fork_params.SessionId}")
            {
                ErrorCode = JsonRpcInvalidParams,
            };

        // Defaults to the server's working directory, not the source session's.
        var working_directory = fork_params.WorkingDirectory ?? _default_working_directory;

        // 1. Create a new session record
        var forked_record = await _session_store.CreateSessionAsync(working_directory, source_session.CurrentModel, cancellation_token);

        // 2. Copy source session's conversation history to the fork
        var source_messages = await _session_store.LoadMessagesAsync(fork_params.SessionId, cancellation_token);
        // An empty history writes nothing to the fork.
        if (source_messages.Count > 0)
            await _session_store.SaveMessagesAsync(forked_record.Id, source_messages, cancellation_token);

        // 3. Build the fork session with the same history
        var forked_session = BuildSession(forked_record, working_directory, source_messages);

        // 4. Emit the standard post-creation notifications so the fork looks like a
        // real session start to the IDE
        EmitAvailableCommands(forked_record.Id);
        EmitCurrentMode(forked_record.Id, forked_session.CurrentPermissionMode);

        // The fork is built without additional directories, and no history replay is sent to the
        // client for it.
        _logger.LogInformation(
            "Session forked: {SourceId} -> {ForkId} ({MessageCount} messages)",
            fork_params.SessionId, forked_record.Id, source_messages.Count);

        return new SessionForkResult(forked_record.Id, fork_params.Meta);
    }

    /// <summary>session/set_model(params) → {}</summary>
    [JsonRpcMethod("session/set_model")]
    public async Task<System.Text.Json.JsonElement> HandleSessionSetModel(SessionSetModelParams set_model_params)
    {
        if (!_sessions.TryGetValue(set_model_params.SessionId, out var session))
            throw new LocalRpcException($"Session not found: {set_model_params.SessionId}")
            {
                ErrorCode = JsonRpcInvalidParams,
            };

        await SwapSessionModelAsync(session, set_model_params.ModelId);

        return JsonDocument.Parse("{}").RootElement.Clone();
    }

    private async Task SwapSessionModelAsync(AcpSession session, string model_id)
    {
        // Validate before we try to construct a client — the catalog gives users a clean
        // pre-apply check, but direct callers could still push arbitrary strings here. The models
        // the configured providers list count as known too.
        var provider_models = _model_catalog is null ? null : await _model_catalog.ListAsync(CancellationToken.None).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(model_id) || !AcpModelCatalog.IsKnownModel(model_id, session.CurrentModel, provider_models))
            throw new LocalRpcException($"Unknown or unavailable model id: {model_id}")
            {
                ErrorCode = JsonRpcInvalidParams,
            };

        // IChatClientFactory.Create is synchronous — provider SDK constructors surface
        // wiring errors as synchronous throws, so they are caught here as well.
        try
        {
            // Order is create, swap, persist, so a throw from the factory leaves the session on
            // its old model. The validation above sits outside this try, so its error is not
            // rewrapped.
            var new_client = _client_factory.Create(model_id);
            session.SetModel(new_client, model_id, ConfiguredModel(model_id));
            await _session_store.UpdateModelAsync(session.SessionId, model_id, CancellationToken.None);

            var config_update = await BuildConfigOptionUpdateAsync(session).ConfigureAwait(false);
            EnqueueNotification(new SessionUpdateParams(
                SessionId: session.SessionId,
                Update: config_update));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure in the try, including one from the store write after the swap, is
            // returned as InvalidParams with the original message appended.
            _logger.LogWarning(ex, "Failed to swap model to {Model}", model_id);

            // Surface the failure to the IDE as a JSON-RPC error response.
            throw new LocalRpcException("Failed to switch model: " + ex.Message)
            {
                ErrorCode = JsonRpcInvalidParams,
            };
        }
    }

    /// <summary>
    /// Handle an inbound <c>$/cancel_request</c> notification — flip the in-flight
    /// reverse-call's CTS so we can unwind quickly without waiting for the timeout.
    /// The params object is <c>{"requestId": &lt;int-or-string&gt;}</c> per the ACP
    /// spec. We key our outbound ids as monotonically-increasing integers, so a
    /// cancel with an id we never used (or one we already completed) is a safe no-op.
    /// </summary>
    [JsonRpcMethod("$/cancel_request")]
    public void HandleCancelRequest(CancelRequestParams cancel_params)
    {
        var request_id_raw = cancel_params.RequestId;
        long request_id;
        switch (request_id_raw.ValueKind)
        {
            // String ids are accepted when they parse as integers, e.g. "42" becomes 42. Any other
            // kind, such as null or an object, ends up as -1.
            case JsonValueKind.String:
                if (!long.TryParse(request_id_raw.GetString(), out request_id))
                    request_id = -1;
                break;
            case JsonValueKind.Number:
                request_id = request_id_raw.GetInt64();
                break;
            default:
                request_id = -1;
                break;
        }

        // This also catches negative numeric ids. Outbound ids start at 1, so no pending call can
        // match one.
        if (request_id < 0)
        {
            _logger.LogDebug("$/cancel_request with unparseable requestId: {Raw}", request_id_raw.GetRawText());
            return;
        }

        // TryRemove rather than a lookup, so a second cancel for the same id finds nothing and is
        // a no-op.
        if (_pending_reverse_calls.TryRemove(request_id, out var cts))
        {
            try
            {
                cts.Cancel();
                _logger.LogDebug("$/cancel_request: cancelled reverse call id={Id}", request_id);
            }
            catch (ObjectDisposedException) { /* raced with the original call's dispose */ }
        }
        else
        {
            _logger.LogDebug("$/cancel_request: no pending reverse call with id={Id}", request_id);
        }
    }

    /// <summary>
    /// Fetch a <c>file://</c> resource_link body on the client's disk via
    /// <c>fs/read_text_file</c>.
    /// </summary>
    public Task<FsReadTextFileResult> ReadTextFileAsync(
        string session_id,
        string path,
        int? line,
        int? limit,
        CancellationToken cancellation_token)
    {
        return InvokeReverseAsync<FsReadTextFileResult>("fs/read_text_file", new FsReadTextFileParams(session_id, path, line, limit), cancellation_token);
    }

    /// <summary>
    /// <see cref="IFileFetcher"/> adapter: invoke the IDE's <c>fs/read_text_file</c> reverse call and
    /// project the body to a string, returning <c>null</c> when the call fails.
    /// Cancellation always propagates so callers can abort cleanly.
    /// </summary>
    async Task<string?> IFileFetcher.ReadAsync(string session_id, string path, CancellationToken cancellation_token)
    {
        try
        {
            var result = await ReadTextFileAsync(session_id, path, line: null, limit: null, cancellation_token);
            // A null result and a null content field both give null.
            return result?.Content;
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the general catch so cancellation is not turned into a missing file
            // body.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "fs/read_text_file failed for resource_link {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// Ask the client to write a text file. Used when the client advertised
    /// <c>fs.writeTextFile</c>; otherwise the caller's tool schema wouldn't have been
    /// exposed to the model in the first place.
    /// </summary>
    public Task WriteTextFileAsync(
        string session_id,
        string path,
        string content,
        CancellationToken cancellation_token)
    {
        // No result body is expected. Timeouts and remote errors propagate to the caller.
        return InvokeReverseAsync(
            "fs/write_text_file",
            new FsWriteTextFileParams(session_id, path, content),
            cancellation_token);
    }

    /// <summary>
    /// Create a client-owned terminal running the supplied command. Paired
    /// with the raw <see cref="TerminalWaitForExitAsync"/> / output / release /
    /// kill methods so tool-level shims can implement bash on top.
    /// </summary>
    public Task<TerminalCreateResult> TerminalCreateAsync(
        string session_id,
        string command,
        string[]? args,
        string? cwd,
        int? output_byte_limit,
        CancellationToken cancellation_token,
        TerminalEnvVar[]? env = null)
    {
        return InvokeReverseAsync<TerminalCreateResult>(
            "terminal/create",
            new TerminalCreateParams(session_id, command, args, env, cwd, output_byte_limit),
            cancellation_token);
    }

    /// <summary>Fetch buffered terminal output without blocking on exit. <c>terminal/output</c>.</summary>
    public Task<TerminalOutputResult> TerminalOutputAsync(
        string session_id,
        string terminal_id,
        CancellationToken cancellation_token)
    {
        return InvokeReverseAsync<TerminalOutputResult>(
            "terminal/output",
            new TerminalOutputParams(session_id, terminal_id),
            cancellation_token);
    }

    /// <summary>
    /// Block until the underlying terminal exits. Distinct from the outer session/prompt
    /// cancellation token — the caller may wait with its own deadline and cancel the
    /// wait without killing the terminal.
    /// </summary>
    public async Task<TerminalWaitForExitResult> TerminalWaitForExitAsync(
        string session_id,
        string terminal_id,
        CancellationToken cancellation_token)
    {
        // The configured reverse-call timeout does not cap the wait. Only the supplied token, or
        // the client's $/cancel_request, ends it early.
        return await InvokeReverseAsync<TerminalWaitForExitResult>(
            "terminal/wait_for_exit",
            new TerminalWaitForExitParams(session_id, terminal_id),
            cancellation_token,
            timed: false);
    }

    /// <summary>Release a terminal once we've finished reading its output. <c>terminal/release</c>.</summary>
    public Task TerminalReleaseAsync(
        string session_id,
        string terminal_id,
        CancellationToken cancellation_token)
    {
        return InvokeReverseAsync(
            "terminal/release",
            new TerminalReleaseParams(session_id, terminal_id),
            cancellation_token);
    }

    /// <summary>Send a kill signal to a client-owned terminal. <c>terminal/kill</c>.</summary>
    public Task TerminalKillAsync(
        string session_id,
        string terminal_id,
        CancellationToken cancellation_token)
    {
        return InvokeReverseAsync(
            "terminal/kill",
            new TerminalKillParams(session_id, terminal_id),
            cancellation_token);
    }

    /// <summary>
    /// Factory for the reverse-RPC invocation: allocates a monotonic integer id,
    /// wires a per-call CancellationToken that fires on either the caller's
    /// timeout or an inbound <c>$/cancel_request</c>, and invokes the method
    /// via JSON-RPC so timeouts and responses are correlated.
    /// </summary>
    private async Task<T> InvokeReverseAsync<T>(string method, object? args, CancellationToken cancellation_token, bool timed = true)
    {
        if (_rpc is null)
            throw new InvalidOperationException("RPC not initialized");

        // Interlocked.Increment on a field that starts at zero makes the first id 1, so ids are
        // always positive. HandleCancelRequest relies on this when it uses -1 as "no usable id".
        var call_id = Interlocked.Increment(ref _next_reverse_call_id);

        // Linked timeout CTS — gives us a distinguishable cancel reason vs. caller cancel.
        using var timeout_cts = ApplyTimeout(cancellation_token, out var effective, timed);
        // Declared after timeout_cts, so it is disposed first. The finally below removes it from
        // the registry before either source is disposed.
        using var cancel_cts = CancellationTokenSource.CreateLinkedTokenSource(effective);
        // Only the per-call source is registered, not the caller's token. An inbound
        // $/cancel_request therefore cancels just this call and leaves the caller's token and any
        // other reverse calls untouched. A cancel that arrives this way matches neither catch
        // filter below, so the OperationCanceledException propagates without a $/cancel_request
        // being sent back to the client that asked for it.
        _pending_reverse_calls[call_id] = cancel_cts;
        try
        {
            // StreamJsonRpc keeps waiting for the reply to a cancelled request; WaitAsync ends the
            // wait at once, so the catches below run and tell the client.
            return await ((AcpJsonRpc)_rpc).InvokeWithIdAsync<T>(call_id, method, args).WaitAsync(cancel_cts.Token);
        }
        catch (OperationCanceledException) when (timeout_cts is not null && timeout_cts.IsCancellationRequested && !cancellation_token.IsCancellationRequested)
        {
            // This branch is taken only when the timeout source fired and the caller's own token
            // did not. A caller cancel that lands together with the timeout goes through the
            // caller branch instead.
            _logger.LogWarning(
                "IDE reverse call '{Method}' exceeded the {Timeout}s timeout — caller will fall back",
                method, _config.IdeReverseCallTimeoutSeconds);
            // Tell the client we gave up so it can stop its own work too.
            SendCancelRequestNotification(call_id);
            throw;
        }
        catch (OperationCanceledException) when (cancellation_token.IsCancellationRequested)
        {
            // Caller cancelled. Relay the cancellation to the IDE.
            SendCancelRequestNotification(call_id);
            throw;
        }
        finally
        {
            // Removal runs on every exit path, including success. A late $/cancel_request for this
            // id then finds nothing and is only logged.
            _pending_reverse_calls.TryRemove(call_id, out _);
        }
    }

    /// <summary>
    /// Reverse-RPC invocation for methods without a result payload; same id, timeout and
    /// <c>$/cancel_request</c> handling as the typed overload.
    /// </summary>
    private async Task InvokeReverseAsync(string method, object? args, CancellationToken cancellation_token)
    {
        if (_rpc is null)
            throw new InvalidOperationException("RPC not initialized");

        var call_id = Interlocked.Increment(ref _next_reverse_call_id);

        using var timeout_cts = ApplyTimeout(cancellation_token, out var effective);
        using var cancel_cts = CancellationTokenSource.CreateLinkedTokenSource(effective);
        // Same registration rule as the typed overload: the per-call source is registered, so an
        // inbound cancel matches neither filter below and is not echoed back.
        _pending_reverse_calls[call_id] = cancel_cts;
        try
        {
            await ((AcpJsonRpc)_rpc).InvokeWithIdAsync<object?>(call_id, method, args).WaitAsync(cancel_cts.Token);
        }
        catch (OperationCanceledException) when (timeout_cts is not null && timeout_cts.IsCancellationRequested && !cancellation_token.IsCancellationRequested)
        {
            _logger.LogWarning(
                "IDE reverse call '{Method}' exceeded the {Timeout}s timeout — caller will fall back",
                method, _config.IdeReverseCallTimeoutSeconds);
            SendCancelRequestNotification(call_id);
            throw;
        }
        catch (OperationCanceledException) when (cancellation_token.IsCancellationRequested)
        {
            SendCancelRequestNotification(call_id);
            throw;
        }
        finally
        {
            // Removal on every exit path, as in the typed overload.
            _pending_reverse_calls.TryRemove(call_id, out _);
        }
    }

    /// <summary>
    /// JsonRpc whose outbound request ids come from <see cref="_next_reverse_call_id"/> and which
    /// sends a reverse call under the id registered for it, so the ids in
    /// <see cref="_pending_reverse_calls"/> and in $/cancel_request are the JSON-RPC ids on the wire.
    /// The call gets no token, so a cancel reaches the client as ACP's $/cancel_request alone and
    /// not also as StreamJsonRpc's $/cancelRequest.
    /// </summary>
    private sealed class AcpJsonRpc(IJsonRpcMessageHandler handler, AcpServer server) : JsonRpc(handler)
    {
        protected override RequestId CreateNewRequestId() => new(Interlocked.Increment(ref server._next_reverse_call_id));

        internal Task<T> InvokeWithIdAsync<T>(long id, string method, object? args) =>
            InvokeCoreAsync<T>(new RequestId(id), method, new[] { args }, CancellationToken.None, isParameterObject: true);
    }

    /// <summary>
    /// Fire-and-forget notification sent to the IDE when an in-flight reverse
    /// call gets cancelled locally. StreamJsonRpc doesn't auto-send
    /// $/cancel_request so we emit it manually; the client is expected to
    /// respond with a cancel-aware unwind.
    /// </summary>
    private void SendCancelRequestNotification(long request_id)
    {
        if (_rpc is null) return;
        try
        {
            var id_element = JsonSerializer.SerializeToElement(request_id);
            // The OnlyOnFaulted continuation observes a failed send, so its exception is logged at
            // debug level rather than left unobserved. The outer catch only sees exceptions thrown
            // synchronously while the send is being started.
            _rpc.NotifyWithParameterObjectAsync("$/cancel_request", new CancelRequestParams(id_element))
                .ContinueWith(t =>
                {
                    if (t.Exception is not null)
                        _logger.LogDebug(t.Exception, "Failed to send $/cancel_request for id={Id}", request_id);
                }, TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to send $/cancel_request for id={Id}", request_id);
        }
    }

    /// <summary>
    /// Compose a per-call deadline over the caller's cancellation token using
    /// <c>CyvaZaConfig.IdeReverseCallTimeoutSeconds</c>. Returns the timeout CTS
    /// when a budget is set (so callers can distinguish timeouts from caller
    /// cancels by checking <c>timeout_cts.IsCancellationRequested</c>); <c>null</c>
    /// when the feature is disabled and <paramref name="effective"/> is the
    /// caller's token unchanged.
    /// </summary>
    private CancellationTokenSource? ApplyTimeout(CancellationToken caller, out CancellationToken effective, bool timed = true)
    {
        // Zero or a negative value disables the deadline, as does a call that waits on the user or
        // a command. The caller's token is handed back unchanged and no source is allocated.
        if (!timed || _config.IdeReverseCallTimeoutSeconds <= 0)
        {
            effective = caller;
            return null;
        }

        // With a setting of 30, the linked source cancels 30 seconds from now, or earlier if the
        // caller cancels. The returned source belongs to the caller, which disposes it through a
        // using declaration.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(caller);
        cts.CancelAfter(TimeSpan.FromSeconds(_config.IdeReverseCallTimeoutSeconds));
        effective = cts.Token;
        return cts;
    }

    /// <summary>
    /// Ask the IDE to collect free-text input (AskUserQuestion, through
    /// <see cref="AcpToolContext.AskUserAsync"/>) via <c>elicitation/create</c>. Returns <c>null</c>
    /// when RPC isn't running or the IDE doesn't implement the reverse call — callers should then
    /// fall back to an empty answer.
    /// </summary>
    public async Task<ElicitationCreateResult?> CreateElicitationAsync(
        string session_id,
        string message,
        JsonElement? requested_schema,
        CancellationToken cancellation_token,
        string? tool_call_id = null)
    {
        if (_rpc is null)
            return null;

        var args = new ElicitationCreateParams(
            Mode: "form",
            Message: message,
            SessionId: session_id,
            ToolCallId: tool_call_id,
            ElicitationId: null,
            RequestedSchema: requested_schema,
            Url: null,
            Title: null);

        try
        {
            // No timeout here either. Only a method-not-found answer, in either of the two
            // exception forms below, maps to null. Any other remote error, and cancellation,
            // propagates to the caller.
            return await InvokeReverseAsync<ElicitationCreateResult>(
                "elicitation/create", args, cancellation_token, timed: false);
        }
        catch (RemoteMethodNotFoundException)
        {
            _logger.LogDebug("elicitation/create not implemented by IDE; AskUser falls back to empty answer");
            return null;
        }
        catch (RemoteRpcException rex) when (rex.ErrorCode == StreamJsonRpc.Protocol.JsonRpcErrorCode.MethodNotFound)
        {
            _logger.LogDebug("IDE returned -32601 for elicitation/create; falling back");
            return null;
        }
    }

    /// <summary>
    /// Bi-directional call into the IDE-side permission dialog (aka "reverse RPC" in ACP lingo).
    /// Awaited from within a tool-executor so that the agent pauses mid-loop until the user picks.
    /// </summary>
    public async Task<PermissionOutcome> RequestPermissionAsync(
        string session_id,
        ToolCallStartUpdate tool_call,
        PermissionOption[] options,
        CancellationToken cancellation_token)
    {
        // The updates queued so far, this tool call's announcement among them, go out first.
        await WaitForQueuedNotificationsAsync();
        var message = new RequestPermissionParams(session_id, tool_call, options);
        // Like wait_for_exit, no reverse-call timeout applies. The agent waits for the user's
        // choice until the token is cancelled.
        var result = await InvokeReverseAsync<RequestPermissionResult>(
            "session/request_permission",
            message,
            cancellation_token,
            timed: false);

        // Treat a null/missing outcome as if the user cancelled — spec requires the client to
        // always return an outcome, but a mis-behaving client shouldn't wedge the agent.
        return result.Outcome ?? new CancelledPermissionOutcome();
    }

    /// <summary>
    /// Accepts a session/update notification for delivery.
    /// Enqueues to notification pump channel (async, non-blocking).
    /// Per ACP spec, clients receive current state updates via these notifications.
    /// </summary>
    internal void EnqueueNotification(SessionUpdateParams notification)
    {
        if (!_notification_channel.Writer.TryWrite(notification))
        {
            // With FullMode=DropOldest a write only fails once the channel has been completed.
            _logger.LogWarning("Dropped session/update — notification channel closed");
        }
        else
        {
            Interlocked.Increment(ref _notifications_queued);
        }
    }

    /// <summary>
    /// Waits until the pump has sent every update queued so far, so a reply written after this
    /// reaches the client behind them. An update dropped by DropOldest is never counted as done,
    /// hence the time limit: the reply is then sent anyway rather than held forever.
    /// </summary>
    private async Task WaitForQueuedNotificationsAsync()
    {
        if (_notification_pump_task is null)
            return;
        var queued = Interlocked.Read(ref _notifications_queued);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (Interlocked.Read(ref _notifications_done) < queued && !_notification_pump_task.IsCompleted && DateTime.UtcNow < deadline)
            await Task.Delay(5);
    }

    /// <summary>
    /// Sends one or more <see cref="Protocol.ToolCallContent"/> entries in a follow-up
    /// <c>session/update</c> tagged with the same toolCallId as the earlier start
    /// notification. ACP clients accumulate content under a tool call by id, so this is
    /// the standard primitive for delivering additional tool result blocks. Same
    /// delivery policy as <see cref="EnqueueNotification"/>.
    /// </summary>
    internal void EnqueueToolCallContent(string session_id, string tool_call_id, Protocol.ToolCallContent[] content)
    {
        // Status, title and kind are null and therefore omitted on the wire. The update only adds
        // content under the existing tool call id.
        EnqueueNotification(new SessionUpdateParams(
            SessionId: session_id,
            Update: new ToolCallProgressUpdate(
                ToolCallId: tool_call_id,
                Status: null,
                Title: null,
                Kind: null,
                Content: content)));
    }

    /// <summary>
    /// Queue a plain agent text message for a session so the IDE shows it in the transcript.
    /// </summary>
    internal void EmitAgentNotice(string session_id, string message)
    {
        EnqueueNotification(new SessionUpdateParams(
            SessionId: session_id,
            Update: new AgentMessageChunkUpdate(
                Content: new TextContentBlock(message))));
    }

    /// <summary>
    /// Drains the notification channel and sends messages to the client via RPC.
    /// Runs as an async pump task until the channel is closed or cancellation is requested.
    /// Per ACP spec, clients receive asynchronous session/update messages with current state.
    /// </summary>
    private async Task DrainNotificationsAsync(CancellationToken cancellation_token)
    {
        try
        {
            // Ends when the channel is completed and drained, or when the pump token is cancelled.
            await foreach (var notification in _notification_channel.Reader.ReadAllAsync(cancellation_token))
            {
                if (_rpc is not null)
                {
                    try
                    {
                        // A failed send is logged and that update is dropped; the loop moves on to
                        // the next one.
                        await _rpc.NotifyWithParameterObjectAsync("session/update", notification);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(ex, "Failed to send session/update notification");
                    }
                }
                Interlocked.Increment(ref _notifications_done);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when cancellation token is signalled
        }
    }

    private AcpSession BuildSession(SessionRecord session_record, string working_directory, IReadOnlyList<ChatMessage>? restoredMessages, string[]? additional_directories = null)
    {
        var tool_registry = new ToolRegistry();
        // The custom-agent catalog below uses a case-insensitive ToDictionary. Two agents whose
        // names differ only in case throw ArgumentException, which fails the whole session build.
        var subAgentRunner = new SubAgentRunner(_client_factory, tool_registry, _logger_factory);
        // IDE-side sub-agents pick from the same disk catalog the CLI uses.
        var sub_agent_catalog = CustomAgentLoader
            .LoadAll(working_directory, logger: null)
            .ToDictionary(a => a.Name, a => a, StringComparer.OrdinalIgnoreCase);
        // The client and the agent options are built for the model recorded on the session, so a
        // loaded, resumed or forked session runs on its own model; SetInitialModel reports it.
        // A session created with no model (a TUI start without DefaultModel) stores an empty one.
        var session_model = string.IsNullOrEmpty(session_record.Model) ? _default_model : session_record.Model;
        var primary_client = _client_factory.Create(session_model);
        var primary_holder = new ChatClientHolder(primary_client, session_model, ConfiguredModel(session_model));
        tool_registry.RegisterRange(ToolRegistry.CreateBuiltInTools(subAgentRunner, session_model, sub_agent_catalog, primary_holder));

        // ClientCapabilityRouter rewrites the local tools to delegate back to the IDE
        // for any client that advertised the matching capability.
        var ide_wrapped_registry = ClientCapabilityRouter.WrapWithIdeTools(tool_registry, this, _capabilities, _logger_factory);

        // With no hooks configured, no runner is created and the executor receives null.
        var hook_runner = _config.Hooks.Count > 0
            ? new HookRunner(_config.Hooks, working_directory, _logger_factory.CreateLogger<HookRunner>())
            : null;
        // The executor and the system prompt below both take the wrapped registry, so the tools
        // described to the model are the ones that run, including IDE-routed ones.
        var executor = new ToolExecutor(ide_wrapped_registry, _logger_factory.CreateLogger<ToolExecutor>(), hook_runner);

        var instructions = InstructionLoader.Load(working_directory, logger: null);
        // The system prompt combines the working directory, the wrapped tools and the
        // instructions file. AdditionalDirectories flow from the ACP session/new (or
        // session/load) `additional_directories` param so the model sees the secondary
        // directories as in scope.
        var system_prompt = SystemPromptBuilder.Build(working_directory, ide_wrapped_registry, instructions, additional_directories);

        var initial_mode = ResolveInitialMode(session_record);
        var agent_options = new AgentOptions
        {
            WorkingDirectory = working_directory,
            Model = session_model,
            SessionId = session_record.Id,
            SystemPrompt = system_prompt,
            InitialPermissionMode = initial_mode,
            ToolInvocationMode = _config.ToolInvocationMode,
            ContextWindowTokens = _config.ContextWindowTokens,
            AdditionalDirectories = additional_directories,
        };

        // Compaction and recap share the same holder as the agent loop rather than a client of
        // their own.
        var compactionService = new CompactionService(primary_holder, _logger_factory.CreateLogger<CompactionService>());
        var agent = new AgentLoop(primary_holder, ide_wrapped_registry, executor, agent_options, _logger_factory.CreateLogger<AgentLoop>(), compactionService);
        // Nothing is loaded for a null or empty history, so new sessions and forks of empty
        // sessions start from an empty loop.
        if (restoredMessages is not null && restoredMessages.Count > 0)
            agent.LoadMessages(restoredMessages);

        var tool_context = new AcpToolContext(
            working_directory: working_directory,
            initial_mode: initial_mode,
            permission_evaluator: _permission_evaluator,
            server: this,
            session_id: session_record.Id,
            rule_persister: _rule_persister);
        // A session resumed in plan mode starts with this flag already set.
        tool_context.IsPlanMode = initial_mode == PermissionMode.Plan;

        var recapService = new RecapService(primary_holder, _logger_factory.CreateLogger<RecapService>());
        var cost_tracking = CostTrackingChatClient.FindIn(primary_client);

        // A non-blank stored title is passed as already generated.
        var session = new AcpSession(session_record.Id, agent, tool_context, EnqueueNotification, _session_store, _logger_factory.CreateLogger<AcpSession>(), recapService, has_existing_title: !string.IsNullOrWhiteSpace(session_record.Title), cost_tracking, _config.ContextWindowTokens, build_config_option_update: BuildConfigOptionUpdateAsync, chat_client_holder: primary_holder, client_factory: _client_factory);
        session.SetInitialModel(session_model);
        // A repeated load of an open id leaves the newly built session in the map; the one it
        // replaces is disposed, so its loop and any running prompt end.
        if (_sessions.TryRemove(session_record.Id, out var replaced))
            _ = replaced.DisposeAsync();
        _sessions[session_record.Id] = session;

        return session;
    }

    /// <summary>
    /// Resolve the initial <see cref="PermissionMode"/> for a session being created or resumed.
    /// Persisted modes (stored as ACP wire IDs — see <see cref="AcpModeCatalog"/>) are
    /// authoritative, so a session resumes in the same mode the user left it in instead of
    /// silently reverting to the configured default every load.
    /// </summary>
    private PermissionMode ResolveInitialMode(SessionRecord session_record)
    {
        // A persisted id that AcpModeCatalog does not recognise falls back to the configured
        // default instead of failing the load.
        if (session_record.PermissionMode is { } persisted
            && AcpModeCatalog.FromAcpId(persisted) is { } mapped)
            return mapped;
        return _config.DefaultPermissionMode;
    }

    /// <summary>
    /// If the client sent MCP servers during <c>session/new</c> or <c>session/load</c>,
    /// log so an operator can see *why* their IDE-declared MCP tools didn't light up.
    /// </summary>
    private void WarnIfMcpServersIgnored(McpServerConfig[]? mcp_servers)
    {
        if (mcp_servers is not { Length: > 0 })
            return;
        // Groups servers by their Type. Two servers of one type and one of another give a summary
        // like "A=2, B=1".
        var summary = string.Join(", ", mcp_servers.GroupBy(s => s.Type).Select(g => $"{g.Key}={g.Count()}"));
        _logger.LogWarning(
            "Client provided {Count} MCP server(s) ({Types}) but cyvaza has no MCP client wiring yet — they will be ignored.",
            mcp_servers.Length,
            summary);
    }

    // ──── UTILITY METHODS ────

    /// <summary>
    /// The config's "Models" entry for <paramref name="model_id"/>, given to the session's holder
    /// as the TUI does, so vision and the context window come from it before ModelCapabilities.
    /// </summary>
    private ModelInfo? ConfiguredModel(string model_id) =>
        _config.Models.FirstOrDefault(m => string.Equals(m.Id, model_id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Cheap heuristic for an environment-configured agent that can service prompts
    /// — either a provider key in the env or a persisted user config. Used by
    /// <see cref="HandleAuthenticate"/> so the agent doesn't claim success when the
    /// user hasn't actually set anything up; the IDE then renders the error as a
    /// helpful inline message instead of failing on the first prompt.
    /// </summary>
    private static bool HasAnyProviderKey()
    {
        // Only these two variables count here. AZURE_OPENAI_API_KEY and OLLAMA_HOST are advertised
        // in initialize but not checked, so with only those set the result depends on the config
        // file alone.
        var from_env = !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"))
                    || !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("OPENAI_API_KEY"));
        if (from_env)
            return true;

        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var configPath = System.IO.Path.Combine(home, ".cyvaza", "config.json");
        // Only existence is checked. An empty or malformed file still counts.
        return System.IO.File.Exists(configPath);
    }

    /// <summary>Dispose and shut down the ACP server cleanly</summary>
    public async ValueTask DisposeAsync()
    {
        // Drain all open sessions.
        foreach (var (_, session) in _sessions)
            await session.DisposeAsync();
        _sessions.Clear();

        // The channel is completed only after every session is disposed, so updates enqueued while
        // sessions shut down are still accepted.
        _notification_channel.Writer.TryComplete();
        _pump_cts?.Cancel();
        if (_notification_pump_task is not null)
        {
            try { await _notification_pump_task; }
            catch (OperationCanceledException) { /* expected */ }
        }
        _pump_cts?.Dispose();
        // The RPC is disposed only after the pump task has ended, so the pump never sends on a
        // disposed connection.
        _rpc?.Dispose();
        _rpc_logging_handler?.Dispose();
        // The store goes last because every session was handed this same instance in BuildSession.
        _session_store.Dispose();
    }
}
