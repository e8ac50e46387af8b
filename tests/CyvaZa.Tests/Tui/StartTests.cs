using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using CyvaZa.Core.Agent;
using CyvaZa.Core.Config;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;
using CyvaZa.Core.Session;
using CyvaZa.Core.SubAgents;
using CyvaZa.Core.Tools;
using CyvaZa.Tui;
using CyvaZa.Tui.Rendering;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;
using Spectre.Console;

namespace CyvaZa.Tests.Tui;

/// <summary>
/// A prompt and a <c>!command</c> through the pieces Program.RunTuiAsync wires.
/// </summary>
[Collection("HOME")]
public sealed class StartTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("cyvaza-home").FullName;
    private readonly string _project = Directory.CreateTempSubdirectory("cyvaza-proj").FullName;
    private readonly string? _old_home = Environment.GetEnvironmentVariable("HOME");

    public StartTests() => Environment.SetEnvironmentVariable("HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _old_home);
        Directory.Delete(_home, true);
        Directory.Delete(_project, true);
    }

    [Fact]
    public async Task A_prompt_streams_the_answer_in_with_the_system_prompt_sent()
    {
        var config = ConfigLoader.Load(_project);
        var client = new EchoClient();
        var holder = new ChatClientHolder(client, "fake/model");
        var registry = new ToolRegistry();
        using var factory = new ChatClientFactory(config.Providers, config.DefaultProvider, NullLoggerFactory.Instance);
        registry.RegisterRange(ToolRegistry.CreateBuiltInTools(new SubAgentRunner(factory, registry, NullLoggerFactory.Instance),
            "fake/model", new Dictionary<string, SubAgentDefinition>(), holder));
        var options = new AgentOptions
        {
            WorkingDirectory = _project,
            Model = "fake/model",
            SystemPrompt = SystemPromptBuilder.Build(_project, registry, InstructionLoader.Load(_project)),
            InitialPermissionMode = config.DefaultPermissionMode,
            ToolInvocationMode = config.ToolInvocationMode,
        };
        using var loop = new AgentLoop(holder, registry, new ToolExecutor(registry, NullLogger<ToolExecutor>.Instance), options,
            NullLogger<AgentLoop>.Instance, new CompactionService(holder, NullLogger<CompactionService>.Instance));
        var streamed = new List<string>();
        loop.OnStreamingText += streamed.Add;

        await loop.RunAsync("hello there", new TuiToolContext(_project, config.DefaultPermissionMode, new PermissionEvaluator()), CancellationToken.None);

        // The XML parser hands text on in pieces while it streams, holding back a tail that
        // might start a tool call.
        var answer = "echo: hello there" + new string('.', 600);
        Assert.True(streamed.Count > 1);
        Assert.Equal(answer, string.Concat(streamed));
        Assert.Equal(ChatRole.System, client.Seen[0].Role);
        Assert.Equal(answer, loop.GetMessagesSnapshot()[^1].Text);
    }

    /// <summary>Streams back the last user message, then 600 dots in two parts.</summary>
    private sealed class EchoClient : IChatClient
    {
        public List<ChatMessage> Seen { get; } = [];

        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            Seen.AddRange(messages);
            foreach (var part in new[] { "echo: " + Seen[^1].Text, new string('.', 300), new string('.', 300) })
            {
                await Task.Yield();
                yield return new ChatResponseUpdate(ChatRole.Assistant, part);
            }
        }

        public object? GetService(Type serviceType, object? serviceKey = null) => null;
        public void Dispose() { }
    }

    [Fact]
    public async Task A_bang_command_runs_in_bash_in_the_project_folder_and_its_output_and_exit_code_are_shown()
    {
        var registry = new ToolRegistry();
        var loop = new AgentLoop(new ChatClientHolder(), registry, new ToolExecutor(registry, NullLogger<ToolExecutor>.Instance),
            new AgentOptions { WorkingDirectory = _project, Model = "" }, NullLogger<AgentLoop>.Instance);
        using var app = new SpectreApp(loop, new TuiToolContext(_project, PermissionMode.Default, new PermissionEvaluator()),
            "", "session", PermissionMode.Default);
        var screen = new StringWriter();
        var terminal = AnsiConsole.Console;
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.No, ColorSystem = ColorSystemSupport.NoColors, Out = new AnsiConsoleOutput(screen),
        });
        AnsiConsole.Console.Profile.Width = 200;
        try
        {
            // Enter puts the editor's text on this channel; the dispatcher ends when it is closed.
            const BindingFlags own = BindingFlags.NonPublic | BindingFlags.Instance;
            var submitted = (Channel<SpectreApp.QueuedInput>)typeof(SpectreApp).GetField("_submitted_inputs", own)!.GetValue(app)!;
            submitted.Writer.TryWrite(new SpectreApp.QueuedInput("!echo $0; pwd; exit 3", false));
            submitted.Writer.TryComplete();
            await (Task)typeof(SpectreApp).GetMethod("RunDispatcherAsync", own)!.Invoke(app, [CancellationToken.None])!;
        }
        finally
        {
            AnsiConsole.Console = terminal;
        }

        var shown = screen.ToString();
        Assert.Contains("⎿ bash", shown);
        Assert.Contains("⎿ " + _project, shown);
        Assert.Contains("Exit code: 3", shown);
    }

    [Fact]
    public void Every_row_of_a_multi_line_system_message_is_cleared_to_the_width()
    {
        var rows = LiveScrollbackSink.PadToWidth("[bold]/help[/] — Show help\n/clear — Clear conversation", 40).Split('\n');

        Assert.Equal([40, 40], rows.Select(MarkupMeasure.VisibleLength));
    }

    [Fact]
    public void Digits_stop_naming_welcome_sessions_once_a_prompt_is_sent()
    {
        var renderer = new ChatRenderer();
        renderer.WriteWelcome("local/stub-model", "Default", _project,
            [new SessionRecord("old-session", _project, "local/stub-model", "earlier work", DateTime.UtcNow, DateTime.UtcNow, 0, 0, 0)], "current");
        Assert.Single(renderer.DisplayedSessions);

        renderer.WriteUserMessage("hello");

        Assert.Empty(renderer.DisplayedSessions);
    }
}
