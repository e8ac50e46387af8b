/*
 * Each test gets its own temporary HOME and project folder and drives the pieces the terminal app
 * is built from. One test runs AgentLoop against a fake client that streams its answer in parts.
 * Others feed lines to SpectreApp's private dispatcher through reflection, or call ChatRenderer,
 * DirectAnsiSink and LiveScrollbackSink directly. ScreenOf sends AnsiConsole and Console output to
 * one StringWriter, so assertions can check the plain text that would have appeared. Tests in the
 * "HOME" collection do not run in parallel with each other, because each one changes that
 * process-wide variable.
 */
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
/// A prompt, a <c>!command</c>, queued lines and what the screen shows of tools and modals, through
/// the pieces Program.RunTuiAsync wires.
/// </summary>
[Collection("HOME")]
public sealed class StartTests : IDisposable
{
    /// <summary>
    /// Field initialisers run again for each test instance, so every test gets fresh, empty
    /// folders.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("cyvaza-home").FullName;
    private readonly string _project = Directory.CreateTempSubdirectory("cyvaza-proj").FullName;
    /// <summary>
    /// Read before the constructor body runs, so this is the caller's HOME rather than the temp
    /// one.
    /// </summary>
    private readonly string? _old_home = Environment.GetEnvironmentVariable("HOME");

    public StartTests() => Environment.SetEnvironmentVariable("HOME", _home);

    public void Dispose()
    {
        // Setting the variable back to null, when there was none before, removes it again.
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
        // The system prompt below is built from this registry, so the built-in tools must be
        // registered first.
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
        // Each piece of streamed text is kept in arrival order, so joining the pieces gives back
        // the whole answer.
        loop.OnStreamingText += streamed.Add;

        await loop.RunAsync("hello there", new TuiToolContext(_project, config.DefaultPermissionMode, new PermissionEvaluator()), CancellationToken.None);

        // The XML parser hands text on in pieces while it streams, holding back a tail that
        // might start a tool call.
        var answer = "echo: hello there" + new string('.', 600);
        // More than one piece shows the text arrived in stages rather than as a single block at
        // the end.
        Assert.True(streamed.Count > 1);
        Assert.Equal(answer, string.Concat(streamed));
        // The first message the client received has the system role, which shows the built system
        // prompt went out ahead of the user's text.
        Assert.Equal(ChatRole.System, client.Seen[0].Role);
        // The joined answer also ends up as the last message in the conversation history.
        Assert.Equal(answer, loop.GetMessagesSnapshot()[^1].Text);
    }

    /// <summary>Streams back the last user message, then 600 dots in two parts.</summary>
    private sealed class EchoClient : IChatClient
    {
        /// <summary>
        /// Messages are added on every call and never cleared, so Seen[0] is the first message of
        /// the first call.
        /// </summary>
        public List<ChatMessage> Seen { get; } = [];

        /// <summary>
        /// Only the streaming path is implemented, so a test using the non-streaming path fails
        /// loudly.
        /// </summary>
        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            Seen.AddRange(messages);
            // For "hello there" the parts are "echo: hello there" and then two runs of 300 dots,
            // which is the 600 dots in the expected answer.
            foreach (var part in new[] { "echo: " + Seen[^1].Text, new string('.', 300), new string('.', 300) })
            {
                // Yielding makes each part arrive asynchronously instead of all three at once.
                await Task.Yield();
                yield return new ChatResponseUpdate(ChatRole.Assistant, part);
            }
        }

        public object? GetService(Type serviceType, object? serviceKey = null) => null;
        public void Dispose() { }
    }

    /// <summary>Runs the action with AnsiConsole and Console writing into one text, and returns that text.</summary>
    private static async Task<string> ScreenOf(Func<Task> action)
    {
        var screen = new StringWriter();
        var (terminal, console_out) = (AnsiConsole.Console, Console.Out);
        // With no ANSI codes and no colour, the captured text holds only visible characters, so
        // Contains checks match it directly.
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.No, ColorSystem = ColorSystemSupport.NoColors, Out = new AnsiConsoleOutput(screen),
        });
        // A 200-column width keeps long lines, such as the project path, from wrapping across
        // rows.
        AnsiConsole.Console.Profile.Width = 200;
        // Code that writes to Console directly instead of through AnsiConsole ends up in the same
        // captured text.
        Console.SetOut(screen);
        try
        {
            await action();
        }
        finally
        {
            // Both writers are restored even when the action throws, so later tests write to the
            // real terminal again.
            AnsiConsole.Console = terminal;
            Console.SetOut(console_out);
        }
        return screen.ToString();
    }

    /// <summary>Submits the lines as Enter would, then runs the dispatcher until they are done.</summary>
    private async Task<string> Dispatch(params string[] lines)
    {
        var registry = new ToolRegistry();
        var loop = new AgentLoop(new ChatClientHolder(), registry, new ToolExecutor(registry, NullLogger<ToolExecutor>.Instance),
            new AgentOptions { WorkingDirectory = _project, Model = "" }, NullLogger<AgentLoop>.Instance);
        using var app = new SpectreApp(loop, new TuiToolContext(_project, PermissionMode.Default, new PermissionEvaluator()),
            "", "session", PermissionMode.Default);
        // Enter puts the editor's text on this channel; the dispatcher ends when it is closed.
        const BindingFlags own = BindingFlags.NonPublic | BindingFlags.Instance;
        // Reached by reflection, so renaming this private field or changing its type breaks these
        // tests.
        var submitted = (Channel<SpectreApp.QueuedInput>)typeof(SpectreApp).GetField("_submitted_inputs", own)!.GetValue(app)!;
        foreach (var line in lines)
            submitted.Writer.TryWrite(new SpectreApp.QueuedInput(line, false));
        // Completing the writer lets the dispatcher end once it has worked through every queued
        // line.
        submitted.Writer.TryComplete();
        // The private RunDispatcherAsync returns a Task, and awaiting it inside ScreenOf captures
        // everything it draws.
        return await ScreenOf(() => (Task)typeof(SpectreApp).GetMethod("RunDispatcherAsync", own)!.Invoke(app, [CancellationToken.None])!);
    }

    [Fact]
    public async Task A_bang_command_runs_in_bash_in_the_project_folder_and_its_output_and_exit_code_are_shown()
    {
        // Under bash, $0 prints "bash", pwd prints the working folder, and exit 3 sets the exit
        // code shown.
        var shown = await Dispatch("!echo $0; pwd; exit 3");

        Assert.Contains("⎿ bash", shown);
        Assert.Contains("⎿ " + _project, shown);
        Assert.Contains("Exit code: 3", shown);
    }

    [Fact]
    public async Task A_command_queued_between_two_prompts_runs_before_the_later_prompt()
    {
        var shown = await Dispatch("first", "!echo between", "last");

        int command = shown.IndexOf("⎿ between");
        // If either text were missing, IndexOf would return -1 and the range check would fail, so
        // this also proves both appear.
        Assert.InRange(command, 0, shown.IndexOf("last") - 1);
    }

    [Fact]
    public async Task A_rename_header_shows_its_folder_whatever_kind_of_values_the_replacements_hold()
    {
        var renderer = new ChatRenderer();
        var shown = await ScreenOf(() =>
        {
            // The replacement values are numbers rather than strings, and the header must still
            // show the directory "src".
            renderer.WriteToolCallStart("c1", "RenameReplace", """{"directory":"src","replacements":[{"old":1,"new":2}]}""");
            renderer.WriteToolCallComplete("c1", "RenameReplace", new ToolResult("renamed"));
            return Task.CompletedTask;
        });

        Assert.Contains("● RenameReplace(src)", shown);
    }

    [Fact]
    public async Task Clearing_a_modal_panel_moves_up_over_its_own_rows_only()
    {
        // The panel is drawn and then cleared, and the cursor-up codes that clearing writes are
        // counted.
        var sink = new DirectAnsiSink();
        var shown = await ScreenOf(() =>
        {
            sink.WriteEphemeral(new Panel("allow?"));
            sink.ClearEphemeral();
            return Task.CompletedTask;
        });

        // The panel is three rows, and its output ends with a line break.
        Assert.Equal(3, shown.Split("\u001b[1A").Length - 1);
    }

    [Fact]
    public void Every_row_of_a_multi_line_system_message_is_cleared_to_the_width()
    {
        // The first row holds [bold] markup, so the test checks that padding counts visible
        // columns and not markup characters.
        var rows = LiveScrollbackSink.PadToWidth("[bold]/help[/] — Show help\n/clear — Clear conversation", 40).Split('\n');

        Assert.Equal([40, 40], rows.Select(MarkupMeasure.VisibleLength));
    }

    [Fact]
    public void Digits_stop_naming_welcome_sessions_once_a_prompt_is_sent()
    {
        var renderer = new ChatRenderer();
        // One earlier session is listed, so the welcome screen offers one entry that a digit can
        // pick.
        renderer.WriteWelcome("local/stub-model", "Default", _project,
            [new SessionRecord("old-session", _project, "local/stub-model", "earlier work", DateTime.UtcNow, DateTime.UtcNow, 0, 0, 0)], "current");
        Assert.Single(renderer.DisplayedSessions);

        // Once a prompt is sent, the list is emptied, so digits typed later are no longer read as
        // session picks.
        renderer.WriteUserMessage("hello");

        Assert.Empty(renderer.DisplayedSessions);
    }
}
