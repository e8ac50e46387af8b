/*
 * Chooses the run mode from the command-line flags and wires the real objects together for it.
 * --setup-voice runs before any logging or config work; every other run loads the merged config,
 * builds the shared client factory and model catalog, and then hands off to the ACP server when
 * --acp is given, or to the terminal UI otherwise. The TUI path builds the components in
 * dependency order (client holder, tools, executor, session, agent loop, voice, SpectreApp) and
 * subscribes to the app's save and recap events before running it. When the voice daemon connects,
 * it replaces the local speech engines.
 */
using CyvaZa.Acp.Server;
using CyvaZa.Core.Agent;
using CyvaZa.Core.Config;
using CyvaZa.Core.Hooks;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;
using CyvaZa.Core.Providers.Catalog;
using CyvaZa.Core.Providers.Middleware;
using CyvaZa.Core.Session;
using CyvaZa.Core.SubAgents;
using CyvaZa.Core.Tools;
using CyvaZa.Tui.Themes;
using CyvaZa.Voice;
using CyvaZa.Voice.Client;
using CyvaZa.Voice.Setup;
using CyvaZa.Voice.Stt;
using CyvaZa.Voice.Tts;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace CyvaZa.Tui;

/// <summary>
/// The start of <c>cyvaza</c>: builds the real pieces from the merged config and runs the terminal
/// UI in the current folder, the ACP server (<c>--acp</c>) or the voice setup
/// (<c>--setup-voice</c>). Logs go to a file under ~/.cyvaza/logs, since stdout belongs to the
/// screen or, in ACP mode, to JSON-RPC.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        using var cancellation = new CancellationTokenSource();

        // Checked first so voice setup needs no config, log folder or providers; it exits with 0
        // on success and with 1 on a false result or an exception.
        if (args.Contains("--setup-voice"))
        {
            try
            {
                return await VoiceSetup.RunAsync(Console.Out, cancellation.Token) ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Voice setup failed: {ex.Message}");
                return 1;
            }
        }

        var working_directory = Directory.GetCurrentDirectory();
        Directory.CreateDirectory(ConfigPaths.LogDir);
        using var logger_factory = LoggerFactory.Create(builder => builder
            .SetMinimumLevel(LogLevel.Information)
            .AddFile(Path.Combine(ConfigPaths.LogDir, "cyvaza-{Date}.log")));
        var logger = logger_factory.CreateLogger("cyvaza");

        // The config, client factory and catalog are built before the --acp check because both
        // modes take all three.
        var config = ConfigLoader.Load(working_directory, logger);
        using var client_factory = new ChatClientFactory(config.Providers, config.DefaultProvider, logger_factory);
        // OfType keeps only the non-null fetchers, so a provider for which the factory yields null
        // gets no model listing in the catalog.
        var model_catalog = new ProviderModelCatalog(
            config.Providers
                .Select(p => ProviderModelFetcherFactory.Create(p.Key, p.Value, CatalogHttp))
                .OfType<IProviderModelFetcher>()
                .ToList(),
            config.Providers,
            logger_factory.CreateLogger<ProviderModelCatalog>());

        // Any arguments other than the flags checked here are ignored, and the terminal UI runs.
        if (args.Contains("--acp"))
            return await RunAcpAsync(config, client_factory, logger_factory, working_directory, model_catalog, cancellation.Token);

        return await RunTuiAsync(config, client_factory, logger_factory, working_directory, model_catalog, cancellation.Token);
    }

    /// <summary>
    /// Shared by the catalog's fetchers for the whole run; the fetchers keep it, so it is never
    /// disposed under them.
    /// </summary>
    internal static readonly HttpClient CatalogHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static async Task<int> RunAcpAsync(CyvaZaConfig config, ChatClientFactory client_factory, ILoggerFactory logger_factory,
        string working_directory, IProviderModelCatalog model_catalog, CancellationToken cancellation_token)
    {
        // The runs log folder is created up front because the server is only given its path.
        Directory.CreateDirectory(ConfigPaths.RunsLogDir);
        AcpServer server;
        try
        {
            server = new AcpServer(config, client_factory, logger_factory, working_directory,
                new UserConfigPermissionPersister(logger_factory.CreateLogger<UserConfigPermissionPersister>()),
                ConfigPaths.RunsLogDir, model_catalog);
        }
        catch (InvalidOperationException ex)
        {
            // AcpServer's own message for a missing DefaultModel; stderr, since stdout is JSON-RPC.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
        // await using disposes the server after RunAsync returns or throws.
        await using (server)
            await server.RunAsync(cancellation_token);
        return 0;
    }

    private static async Task<int> RunTuiAsync(CyvaZaConfig config, ChatClientFactory client_factory, ILoggerFactory logger_factory,
        string working_directory, IProviderModelCatalog model_catalog, CancellationToken cancellation_token)
    {
        var logger = logger_factory.CreateLogger("cyvaza");
        var instructions = InstructionLoader.Load(working_directory, logger);
        var custom_agents = CustomAgentLoader.LoadAll(working_directory, logger)
            .ToDictionary(a => a.Name, a => a, StringComparer.OrdinalIgnoreCase);

        // With no DefaultModel the holder stays empty and SpectreApp asks for /model.
        var model = config.DefaultModel ?? "";
        IChatClient? chat_client = null;
        if (model.Length > 0)
        {
            try
            {
                // A failure here does not end the program: the model is cleared, and the holder
                // starts without a client or model id.
                chat_client = client_factory.Create(model);
            }
            catch (InvalidOperationException ex)
            {
                Console.Error.WriteLine($"Could not create a client for {model}: {ex.Message}");
                model = "";
            }
        }
        // The model info is the first configured model whose Id matches case-insensitively, or
        // null when none does.
        var holder = new ChatClientHolder(chat_client, model.Length > 0 ? model : null,
            config.Models.FirstOrDefault(m => string.Equals(m.Id, model, StringComparison.OrdinalIgnoreCase)));

        var tool_registry = new ToolRegistry();
        // The runner takes the registry before any tools are in it, and the built-in tools take
        // the runner, so this order lets the two refer to each other.
        var sub_agent_runner = new SubAgentRunner(client_factory, tool_registry, logger_factory);
        tool_registry.RegisterRange(ToolRegistry.CreateBuiltInTools(sub_agent_runner, model, custom_agents, holder));
        // With no hooks configured, the executor gets null instead of a hook runner.
        var hook_runner = config.Hooks.Count > 0
            ? new HookRunner(config.Hooks, working_directory, logger_factory.CreateLogger<HookRunner>())
            : null;
        var executor = new ToolExecutor(tool_registry, logger_factory.CreateLogger<ToolExecutor>(), hook_runner);
        // Built only after registration so that the prompt can include the built-in tools.
        var system_prompt = SystemPromptBuilder.Build(working_directory, tool_registry, instructions);

        var permission_evaluator = new PermissionEvaluator(config.PermissionRules);
        var tool_context = new TuiToolContext(working_directory, config.DefaultPermissionMode, permission_evaluator);

        var session_store = new SqliteSessionStore(logger: logger_factory.CreateLogger<SqliteSessionStore>());
        // The session is created before the agent options because its Id goes both into them and
        // into the app.
        var session = await session_store.CreateSessionAsync(working_directory, model, cancellation_token);

        var agent_options = new AgentOptions
        {
            WorkingDirectory = working_directory,
            Model = model,
            SessionId = session.Id,
            SystemPrompt = system_prompt,
            InitialPermissionMode = config.DefaultPermissionMode,
            ToolInvocationMode = config.ToolInvocationMode,
            ContextWindowTokens = config.ContextWindowTokens,
            MaxOutputTokens = config.MaxOutputTokens,
            ParallelToolExecution = config.ParallelToolExecution,
        };
        var compaction_service = new CompactionService(holder, logger_factory.CreateLogger<CompactionService>());
        var recap_service = new RecapService(holder, logger_factory.CreateLogger<RecapService>());
        using var agent_loop = new AgentLoop(holder, tool_registry, executor, agent_options,
            logger_factory.CreateLogger<AgentLoop>(), compaction_service);

        // Voice must exist before the app, which takes the client, the engines and the state as
        // constructor arguments; all four may be null.
        var (voice_client, stt_engine, tts_engine, voice_state) = await CreateVoiceAsync(config, model, client_factory, cancellation_token);

        // The theme is loaded before the app is constructed.
        Theme.LoadFromConfig();
        using var app = new SpectreApp(agent_loop, tool_context, model, session.Id, config.DefaultPermissionMode,
            sub_agent_runner, session_store, chat_client, stt_engine, tts_engine, voice_state, voice_client,
            config, model_catalog, holder, client_factory);

        // Costs are stored as deltas, so the totals already saved are remembered per tracker (a
        // /model switch brings a new client with a tracker of its own).
        var saved_totals = new Dictionary<CostTrackingChatClient, (double Cost, long Input, long Output)>();
        // Each save writes the whole message snapshot, then only the cost added since the last
        // save. For example, a tracker at $0.30 that last saved $0.10 sends $0.20 and records
        // $0.30. A new tracker gets (0, 0, 0) from GetValueOrDefault, so its first save sends its
        // full totals.
        app.OnSessionSave += async () =>
        {
            var session_id = app.CurrentSessionId;
            await session_store.SaveMessagesAsync(session_id, agent_loop.GetMessagesSnapshot(), CancellationToken.None);
            // When no cost-tracking client is in the current chain, only the messages are saved.
            if (CostTrackingChatClient.FindIn(holder.Current) is { } tracker)
            {
                var (cost, input, output) = saved_totals.GetValueOrDefault(tracker);
                await session_store.UpdateCostAsync(session_id, tracker.TotalCostUsd - cost,
                    (int)(tracker.TotalInputTokens - input), (int)(tracker.TotalOutputTokens - output), CancellationToken.None);
                saved_totals[tracker] = (tracker.TotalCostUsd, tracker.TotalInputTokens, tracker.TotalOutputTokens);
            }
        };
        // The recap is also the session's title, as in ACP: the welcome list and the /resume picker
        // leave untitled sessions out.
        app.OnRecapRequested += async () =>
        {
            // A null recap leaves the title unchanged, and the null is passed back to the app.
            var recap = await recap_service.GenerateAsync(agent_loop.GetMessagesSnapshot(), CancellationToken.None);
            if (recap is not null)
                await session_store.UpdateTitleAsync(app.CurrentSessionId, recap, CancellationToken.None);
            return recap;
        };

        try
        {
            await app.RunAsync(cancellation_token);
        }
        finally
        {
            // The voice objects are disposed even if the app throws; the app and the agent loop
            // are disposed afterwards by their using declarations.
            stt_engine?.Dispose();
            tts_engine?.Dispose();
            voice_client?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// From the config's Voice section: the daemon client when it connects (ConnectAsync starts
    /// lr-voice-daemon when its socket is missing), else the local engines sharing one state.
    /// Nothing when there is no Voice section or both directions are off.
    /// </summary>
    private static async Task<(VoiceDaemonClient?, SttEngine?, TtsEngine?, VoiceState?)> CreateVoiceAsync(
        CyvaZaConfig config, string model, IChatClientFactory client_factory, CancellationToken cancellation_token)
    {
        // When there is no Voice section, or both speech directions are off, all four results are
        // null.
        if (config.Voice is not { } voice || (!voice.SttEnabled && !voice.TtsEnabled))
            return (null, null, null, null);

        var voice_client = new VoiceDaemonClient("cyvaza");
        // A connected daemon does the speech work, so no local engines or state are created.
        if (await voice_client.ConnectAsync(cancellation_token))
            return (voice_client, null, null, null);
        // The client that failed to connect is disposed before falling back to local engines.
        voice_client.Dispose();

        // The engines are chosen from the resolved settings for the current model, not from the
        // raw section.
        var resolved = voice.ResolveDefaults(model);
        var voice_state = new VoiceState();
        // One state object is shared by both engines, and its auto mode is set before either
        // engine is built.
        voice_state.SetAutoMode(resolved.TtsAutoMode);
        return (null,
            resolved.SttEnabled ? new SttEngine(resolved, voice_state, client_factory) : null,
            resolved.TtsEnabled ? new TtsEngine(resolved, voice_state, client_factory) : null,
            voice_state);
    }
}
