/*
 * Checks permissions and hooks against config files in a temporary project and a temporary HOME.
 * Tests that need settings write .cyvaza/config.json into the project before calling Start, which
 * loads the config and registers Bash, Write, Read and Grep. Prompts are answered either by a
 * delegate set on OnPermissionRequest or through a real PermissionModal run by a ModalCoordinator,
 * with Press sending it keys. HOME is replaced for each instance and restored in Dispose, and the
 * HOME collection keeps these tests from running alongside others that touch it.
 */
using System.Text.Json;
using CyvaZa.Core.Agent;
using CyvaZa.Core.Config;
using CyvaZa.Core.Hooks;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;
using CyvaZa.Core.SubAgents;
using CyvaZa.Core.Tools;
using CyvaZa.Core.Tools.BuiltIn;
using CyvaZa.Tests.Tools;
using CyvaZa.Tui;
using CyvaZa.Tui.Modal;
using CyvaZa.Tui.Modal.Primitives;
using CyvaZa.Tui.Rendering;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyvaZa.Tests.Tui;

/// <summary>
/// Permissions and hooks through the pieces Program.RunTuiAsync builds from the merged config:
/// the tool context with the config's mode and rules, the executor with the config's hooks, and
/// the permission modal answered by keys as SpectreApp routes them.
/// </summary>
[Collection("HOME")]
public sealed class PermissionsTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own home and project folder; the previous HOME is kept for Dispose.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("cyvaza-home").FullName;
    private readonly string _project = Directory.CreateTempSubdirectory("cyvaza-proj").FullName;
    private readonly string? _old_home = Environment.GetEnvironmentVariable("HOME");

    public PermissionsTests() => Environment.SetEnvironmentVariable("HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _old_home);
        Directory.Delete(_home, true);
        Directory.Delete(_project, true);
    }

    /// <summary>
    /// The parsed document is left undisposed, so its RootElement stays usable for the whole test.
    /// </summary>
    private static JsonElement Input(string json) => JsonDocument.Parse(json).RootElement;

    private (ToolExecutor Executor, TuiToolContext Context) Start()
    {
        var config = ConfigLoader.Load(_project);
        var registry = new ToolRegistry();
        registry.RegisterRange([new BashTool(), new WriteTool(), new ReadTool(), new GrepTool()]);
        // The executor gets a HookRunner only when the config lists hooks, otherwise null.
        var hooks = config.Hooks.Count > 0 ? new HookRunner(config.Hooks, _project, NullLogger<HookRunner>.Instance) : null;
        // The context takes the config's default mode and rules, and is also flagged as in plan
        // mode when that mode is Plan.
        var context = new TuiToolContext(_project, config.DefaultPermissionMode, new PermissionEvaluator(config.PermissionRules))
        {
            IsPlanMode = config.DefaultPermissionMode == PermissionMode.Plan,
        };
        return (new ToolExecutor(registry, NullLogger<ToolExecutor>.Instance, hooks), context);
    }

    /// <summary>Waits for the modal with the title to be on top, then hands it the keys.</summary>
    private static async Task Press(ModalCoordinator modals, string title, params ConsoleKey[] keys)
    {
        // Polls every 10 ms, for at most 500 tries (about five seconds), until the titled modal is
        // on top; every key must then be accepted by the coordinator.
        for (int i = 0; modals.CurrentTitle != title; i++)
        {
            Assert.True(i < 500, $"no '{title}' modal opened");
            await Task.Delay(10);
        }
        foreach (var key in keys)
            Assert.True(modals.TryRouteKey(new ConsoleKeyInfo('\0', key, false, false, false)));
    }

    [Fact]
    public async Task Always_allow_for_the_project_is_written_and_a_new_start_no_longer_asks()
    {
        var (executor, context) = Start();
        var modals = new ModalCoordinator();
        // Every prompt opens a PermissionModal on the coordinator, so Press can answer it by keys.
        context.OnPermissionRequest = (tool, display, patterns) =>
            modals.RunAsync(new DirectAnsiSink(), new PermissionModal(tool, display, patterns), CancellationToken.None);
        var echo = Input("""{"command":"echo allowed"}""");

        // Not awaited yet: the call waits on the modal until Press answers it.
        var run = executor.ExecuteAsync("Bash", echo, context, CancellationToken.None);
        // Second row "Always allow: Bash(echo allowed)", then the scope picker's second row, the project.
        await Press(modals, "Permission required", ConsoleKey.DownArrow, ConsoleKey.Enter);
        await Press(modals, "Persist allow rule", ConsoleKey.DownArrow, ConsoleKey.Enter);
        var allowed = await run;
        Assert.False(allowed.IsError, allowed.Content);
        Assert.Contains("allowed", allowed.Content);

        // A different command is not covered by the rule just saved, so the modal opens again, and
        // Escape denies.
        run = executor.ExecuteAsync("Bash", Input("""{"command":"echo other"}"""), context, CancellationToken.None);
        await Press(modals, "Permission required", ConsoleKey.Escape);
        Assert.Contains("Denied by user", (await run).Content);

        // The new context has no prompt handler, so only the written rule can allow the call.
        var (next_executor, next_context) = Start();
        var again = await next_executor.ExecuteAsync("Bash", echo, next_context, CancellationToken.None);
        Assert.False(again.IsError, again.Content);
    }

    [Fact]
    public async Task PreToolUse_exit_2_blocks_the_call_and_PostToolUse_sees_the_result()
    {
        Directory.CreateDirectory(Path.Combine(_project, ".cyvaza"));
        // The PreToolUse hook gets the input through {input} and exits 2 with a message when it
        // contains "blocked"; the PostToolUse hook writes the tool name and TOOL_RESULT into
        // post.txt in the project.
        File.WriteAllText(Path.Combine(_project, ".cyvaza", "config.json"), """
            {"DefaultPermissionMode":"auto","Hooks":[
              {"Type":"PreToolUse","Tool":"Bash","Command":"case {input} in *blocked*) echo no blocked commands; exit 2;; esac"},
              {"Type":"PostToolUse","Tool":"Bash","Command":"echo {tool} \"$TOOL_RESULT\" > post.txt"}]}
            """);
        var (executor, context) = Start();
        var post = Path.Combine(_project, "post.txt");

        var blocked = await executor.ExecuteAsync("Bash", Input("""{"command":"echo blocked"}"""), context, CancellationToken.None);
        Assert.True(blocked.IsError);
        Assert.Contains("no blocked commands", blocked.Content);
        // The blocked call never ran, so no PostToolUse output exists.
        Assert.False(File.Exists(post));

        await executor.ExecuteAsync("Bash", Input("""{"command":"echo fine"}"""), context, CancellationToken.None);
        // The output of echo fine is in TOOL_RESULT, so the file starts with "Bash fine".
        Assert.StartsWith("Bash fine", File.ReadAllText(post));
    }

    [Fact]
    public void A_mode_change_in_the_app_reaches_the_permission_check()
    {
        var (executor, context) = Start();
        // A holder with no client and an empty model is enough to build an app that is never run.
        var loop = new AgentLoop(new ChatClientHolder(), new ToolRegistry(), executor,
            new AgentOptions { WorkingDirectory = _project, Model = "" }, NullLogger<AgentLoop>.Instance);
        using var app = new SpectreApp(loop, context, "", "session", PermissionMode.Default);
        var write = Input("""{"file_path":"a.txt","content":"x"}""");
        // Blocking on Result works here because none of these checks prompts.
        PermissionVerdict Verdict(ITool tool, JsonElement input) =>
            context.RequestPermissionAsync(tool.Descriptor, input, CancellationToken.None).Result.Verdict;

        // ApplyMode must reach the same context: Plan denies Write, AcceptEdits allows it, and
        // Auto allows Bash.
        app.ApplyMode(PermissionMode.Plan);
        Assert.Equal(PermissionVerdict.Deny, Verdict(new WriteTool(), write));
        app.ApplyMode(PermissionMode.AcceptEdits);
        Assert.Equal(PermissionVerdict.Allow, Verdict(new WriteTool(), write));
        app.ApplyMode(PermissionMode.Auto);
        Assert.Equal(PermissionVerdict.Allow, Verdict(new BashTool(), Input("""{"command":"ls"}""")));
    }

    [Fact]
    public async Task Deny_and_ask_rules_hold_for_tools_that_need_no_permission_and_the_rest_run_unasked()
    {
        Directory.CreateDirectory(Path.Combine(_project, ".cyvaza"));
        File.WriteAllText(Path.Combine(_project, ".cyvaza", "config.json"),
            """{"Permissions":{"Deny":["Read(secret.txt)","Grep"],"Ask":["Read(ask.txt)"]}}""");
        foreach (var name in new[] { "secret.txt", "ask.txt", "open.txt" })
            File.WriteAllText(Path.Combine(_project, name), $"text of {name}");
        var (executor, context) = Start();
        var asked = new List<string>();
        // The handler records each tool that asked and always denies.
        context.OnPermissionRequest = (tool, _, _) => { asked.Add(tool); return Task.FromResult(new PermissionChoice(PermissionAction.Deny)); };
        Task<ToolResult> Run(string tool, string json) => executor.ExecuteAsync(tool, Input(json), context, CancellationToken.None);

        Assert.Contains("Denied by rule: Read(secret.txt)", (await Run("Read", """{"file_path":"secret.txt"}""")).Content);
        Assert.Contains("Denied by rule: Grep", (await Run("Grep", """{"pattern":"text"}""")).Content);
        Assert.Contains("Denied by user", (await Run("Read", """{"file_path":"ask.txt"}""")).Content);
        Assert.Contains("text of open.txt", (await Run("Read", """{"file_path":"open.txt"}""")).Content);
        // Only the ask rule reached the handler; deny rules refuse without asking, and open.txt
        // ran unasked.
        Assert.Equal(["Read"], asked);

        // A sub-agent's Read goes through the same rules.
        var client = new ScriptedChatClient([new TextContent("<tool_call>\n<tool>Read</tool> <file_path>secret.txt</file_path>\n</tool_call>")]);
        var registry = new ToolRegistry();
        registry.Register(new ReadTool());
        await new SubAgentRunner(new FakeFactory(client), registry, NullLoggerFactory.Instance)
            .RunAsync(BuiltInAgents.All["Explore"], "look", context, "local/m", CancellationToken.None);
        // Requests[1] is the sub-agent's second request, whose last message holds the refused
        // Read's result.
        Assert.Contains("Denied by rule: Read(secret.txt)", client.Requests[1].Messages[^1].Text);
    }

    [Fact]
    public async Task A_config_deny_rule_beats_an_always_allow_given_in_the_session()
    {
        Directory.CreateDirectory(Path.Combine(_project, ".cyvaza"));
        File.WriteAllText(Path.Combine(_project, ".cyvaza", "config.json"), """{"Permissions":{"Deny":["Bash(rm*)"]}}""");
        var (executor, context) = Start();
        // Every prompt is answered with AlwaysAllow for Bash(*).
        context.OnPermissionRequest = (_, _, _) => Task.FromResult(new PermissionChoice(PermissionAction.AlwaysAllow, "Bash(*)"));

        Assert.False((await executor.ExecuteAsync("Bash", Input("""{"command":"echo x"}"""), context, CancellationToken.None)).IsError);
        // The config's deny rule still refuses rm even after the session-wide allow.
        var denied = await executor.ExecuteAsync("Bash", Input("""{"command":"rm -f nothing"}"""), context, CancellationToken.None);
        Assert.Contains("Denied by rule: Bash(rm*)", denied.Content);
    }
}
