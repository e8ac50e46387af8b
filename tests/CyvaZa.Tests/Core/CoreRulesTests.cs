/*
 * Unit tests for the core rules: the streaming XML tool-call parser, permission verdicts from
 * rules and modes, layered config loading, model id parsing, the agent loop's bookkeeping of tool
 * results, and hook placeholder substitution. ConfigAndModelTests points HOME at a temporary
 * directory, writes config files at the user, project and local levels, and checks the merged
 * result. The agent loop tests use a scripted chat client with function calling, so the tool calls
 * each run makes are fixed in advance.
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
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyvaZa.Tests.Core;

public class ToolCallXmlParserTests
{
    [Fact]
    public void Parses_call_with_parameters_and_cdata_between_text_in_any_chunking()
    {
        // Text comes before and after the block, and the tool name has spaces around it. The CDATA
        // section holds "</content>", which must not close the parameter early.
        const string wire = "Let me look.\n<tool_call>\n<tool> Write </tool> <file_path>a.txt</file_path> <content><![CDATA[  <b>x</b></content>\n]]></content>\n</tool_call>\nDone.";
        // Feeding the same text one character at a time, seven at a time and all at once must give
        // the same result, whatever falls on a chunk boundary.
        foreach (var chunk in new[] { 1, 7, wire.Length })
        {
            var parser = new ToolCallXmlParser();
            for (int i = 0; i < wire.Length; i += chunk)
                parser.Feed(wire.Substring(i, Math.Min(chunk, wire.Length - i)));
            // Flush is called after the last Feed and before the results are read.
            parser.Flush();

            var call = Assert.Single(parser.GetCompletedCalls());
            // " Write " is trimmed to "Write".
            Assert.Equal("Write", call.ToolName);
            Assert.Equal("a.txt", call.Parameters["file_path"]);
            // The CDATA value is kept verbatim: leading spaces, the inner tags, the literal
            // "</content>" and the newline before "]]>".
            Assert.Equal("  <b>x</b></content>\n", call.Parameters["content"]);
            var text = string.Concat(parser.GetEvents().OfType<TextEvent>().Select(e => e.Text));
            Assert.Contains("Let me look.", text);
            Assert.Contains("Done.", text);
        }
    }

    [Fact]
    public void Block_without_tool_name_becomes_an_error_call()
    {
        var parser = new ToolCallXmlParser();
        // The block has a parameter but no <tool> element.
        parser.Feed("<tool_call>\n<path>x</path>\n</tool_call>\n");
        parser.Flush();
        var call = Assert.Single(parser.GetCompletedCalls());
        // A block with no tool name still produces a call, named "__error", whose "error"
        // parameter names the missing <tool> tag.
        Assert.Equal("__error", call.ToolName);
        Assert.Contains("<tool>", call.Parameters["error"]);
    }
}

public class PermissionEvaluatorTests
{
    private static readonly ITool Bash = new BashTool();
    private static readonly ITool Read = new ReadTool();
    private static readonly ITool Write = new WriteTool();

    private static JsonElement Input(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Deny_beats_ask_beats_allow_with_wildcards()
    {
        // The three patterns overlap, and each longer prefix carries a stricter verdict.
        var evaluator = new PermissionEvaluator([
            new PermissionRule("Bash(git *)", PermissionVerdict.Allow, null),
            new PermissionRule("Bash(git push*)", PermissionVerdict.AskUser, null),
            new PermissionRule("Bash(git push --force*)", PermissionVerdict.Deny, null),
        ]);
        // Builds Bash input with the given command and evaluates it in Default mode with the plan
        // flag off.
        PermissionVerdict Verdict(string command) =>
            evaluator.Evaluate(Bash.Descriptor, Input($$"""{"command":"{{command}}"}"""), PermissionMode.Default, false).Verdict;

        // "git status" matches only the allow rule.
        Assert.Equal(PermissionVerdict.Allow, Verdict("git status"));
        // "git push origin" matches the allow and ask rules, and ask wins.
        Assert.Equal(PermissionVerdict.AskUser, Verdict("git push origin"));
        // "git push --force origin" matches all three rules, and deny wins.
        Assert.Equal(PermissionVerdict.Deny, Verdict("git push --force origin"));
        // "rm -rf x" matches no rule, so the Default mode answer for Bash applies, which is
        // AskUser.
        Assert.Equal(PermissionVerdict.AskUser, Verdict("rm -rf x"));
    }

    [Theory]
    [InlineData(PermissionMode.Default, "Write", PermissionVerdict.AskUser)]
    [InlineData(PermissionMode.Default, "Bash", PermissionVerdict.AskUser)]
    [InlineData(PermissionMode.AcceptEdits, "Write", PermissionVerdict.Allow)]
    [InlineData(PermissionMode.AcceptEdits, "Bash", PermissionVerdict.AskUser)]
    [InlineData(PermissionMode.Plan, "Write", PermissionVerdict.Deny)]
    [InlineData(PermissionMode.Plan, "Read", PermissionVerdict.Allow)]
    [InlineData(PermissionMode.Auto, "Bash", PermissionVerdict.Allow)]
    [InlineData(PermissionMode.Default, "Read", PermissionVerdict.Allow)]
    public void Each_mode_decides_mutating_and_read_only_tools(PermissionMode mode, string tool, PermissionVerdict expected)
    {
        // Picks the descriptor of the named tool from the three instances.
        var descriptor = new[] { Bash, Read, Write }.Single(t => t.Descriptor.Name == tool).Descriptor;
        // One input with both file_path and command serves every tool in the table. No rules are
        // given, so only the mode decides.
        var verdict = new PermissionEvaluator().Evaluate(descriptor, Input("""{"file_path":"a","command":"ls"}"""), mode, false).Verdict;
        Assert.Equal(expected, verdict);
    }

    [Fact]
    public void Plan_flag_denies_mutating_tools_even_with_an_allow_rule()
    {
        var evaluator = new PermissionEvaluator([new PermissionRule("Write", PermissionVerdict.Allow, null)]);
        // Auto mode and an allow rule for Write both point to Allow, yet the plan flag, the last
        // argument, turns it into Deny.
        Assert.Equal(PermissionVerdict.Deny, evaluator.Evaluate(Write.Descriptor, Input("""{"file_path":"a"}"""), PermissionMode.Auto, true).Verdict);
    }
}

public class ConfigAndModelTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("cyvaza-home").FullName;
    private readonly string _project = Directory.CreateTempSubdirectory("cyvaza-proj").FullName;
    private readonly string? _old_home = Environment.GetEnvironmentVariable("HOME");

    public ConfigAndModelTests() => Environment.SetEnvironmentVariable("HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _old_home);
        Directory.Delete(_home, true);
        Directory.Delete(_project, true);
    }

    [Fact]
    public void Load_merges_user_then_project_then_local()
    {
        // The user level lives under the temporary HOME, and the project and local levels under
        // the project directory.
        Directory.CreateDirectory(Path.Combine(_home, ".cyvaza"));
        Directory.CreateDirectory(Path.Combine(_project, ".cyvaza"));
        File.WriteAllText(Path.Combine(_home, ".cyvaza", "config.json"),
            """{"DefaultModel":"anthropic/a","ContextWindowTokens":1000,"Permissions":{"Allow":["Read"]},"Providers":{"local":{"Endpoint":"http://u"}}}""");
        // This file has a // comment and a trailing comma, so the loader has to accept both.
        File.WriteAllText(Path.Combine(_project, ".cyvaza", "config.json"),
            """
            {"DefaultModel":"local/b", // project wins
             "Permissions":{"Deny":["Bash(rm*)"]},"Providers":{"local":{"Endpoint":"http://p"}},}
            """);
        // The local level uses a camelCase key and the value "function-calling", so keys and enum
        // names are matched loosely.
        File.WriteAllText(Path.Combine(_project, ".cyvaza", "config.local.json"),
            """{"defaultPermissionMode":"acceptEdits","ToolInvocationMode":"function-calling"}""");

        var config = ConfigLoader.Load(_project);

        // The project's value overrides the user's "anthropic/a".
        Assert.Equal("local/b", config.DefaultModel);
        // Set only at the user level, so it survives the later levels.
        Assert.Equal(1000, config.ContextWindowTokens);
        Assert.Equal(PermissionMode.AcceptEdits, config.DefaultPermissionMode);
        Assert.Equal(ToolInvocationMode.FunctionCalling, config.ToolInvocationMode);
        Assert.Equal("http://p", config.Providers["local"].Endpoint);
        // No file defines "anthropic", yet the merged providers still contain it.
        Assert.True(config.Providers.ContainsKey("anthropic"));
        // Rule lists add up across levels in level order: the user's Allow rule first, then the
        // project's Deny rule.
        Assert.Equal(["Read", "Bash(rm*)"], config.PermissionRules.Select(r => r.ToolPattern));
    }

    [Fact]
    public void Voice_switches_of_a_later_level_override_the_earlier_ones()
    {
        Directory.CreateDirectory(Path.Combine(_home, ".cyvaza"));
        Directory.CreateDirectory(Path.Combine(_project, ".cyvaza"));
        File.WriteAllText(Path.Combine(_home, ".cyvaza", "config.json"),
            """{"Voice":{"SttEnabled":false,"TtsEnabled":false,"TtsAutoMode":true}}""");
        File.WriteAllText(Path.Combine(_project, ".cyvaza", "config.json"), """{"Voice":{"SttEnabled":true,"TtsAutoMode":false}}""");
        File.WriteAllText(Path.Combine(_project, ".cyvaza", "config.local.json"), """{"Voice":{"TtsEnabled":true}}""");

        var voice = ConfigLoader.Load(_project).Voice!;

        // Each switch takes the value from the last level that sets it. SttEnabled goes false to
        // true at the project level, TtsAutoMode true to false at the project level, and
        // TtsEnabled stays false until the local file sets it to true.
        Assert.Equal((true, true, false), (voice.SttEnabled, voice.TtsEnabled, voice.TtsAutoMode));
    }

    [Fact]
    public void Custom_agents_load_past_an_agent_file_that_cannot_be_read()
    {
        // A link to a write-only system file, which no user may read.
        Directory.CreateDirectory(ConfigPaths.UserAgentsDir);
        // The link is placed in the user agents directory, and reading it fails.
        File.CreateSymbolicLink(Path.Combine(ConfigPaths.UserAgentsDir, "locked.md"), "/proc/sys/vm/drop_caches");
        Directory.CreateDirectory(ConfigPaths.AgentsDir(_project));
        // A readable agent in the project directory, named "reviewer" in its front matter.
        File.WriteAllText(Path.Combine(ConfigPaths.AgentsDir(_project), "reviewer.md"), "---\nname: reviewer\n---\nReview.");

        // The unreadable file is skipped, and the readable one is still loaded.
        Assert.Equal(["reviewer"], CustomAgentLoader.LoadAll(_project).Select(a => a.Name));
    }

    [Theory]
    [InlineData("ollama/library/llama3", "ollama", "library/llama3")]
    [InlineData("gpt-4o", "anthropic", "gpt-4o")]
    [InlineData("/gpt-4o", "anthropic", "/gpt-4o")]
    public void ModelResolver_splits_on_the_first_slash(string id, string provider, string model)
    {
        // "ollama/library/llama3" gives ("ollama", "library/llama3"). "gpt-4o" has no slash and
        // falls back to "anthropic". "/gpt-4o" has an empty provider part and also falls back,
        // keeping the whole id.
        Assert.Equal((provider, model), ModelResolver.Parse(id));
    }
}

public class AgentLoopAndHookTests
{
    /// <summary>
    /// The scripted client answers with the given contents, and the loop uses function calling with
    /// the given error limit. Only the tools passed in are registered.
    /// </summary>
    private static AgentLoop FunctionCallingLoop(AIContent[] reply, int max_consecutive_errors, params ITool[] tools)
    {
        var registry = new ToolRegistry();
        registry.RegisterRange(tools);
        var options = new AgentOptions
        {
            WorkingDirectory = "/", Model = "local/m", ToolInvocationMode = ToolInvocationMode.FunctionCalling, MaxConsecutiveErrors = max_consecutive_errors,
        };
        // The executor shares the loop's registry, so both see the same tools.
        return new AgentLoop(new ScriptedChatClient(reply), registry, new ToolExecutor(registry, NullLogger<ToolExecutor>.Instance), options, NullLogger<AgentLoop>.Instance);
    }

    /// <summary>
    /// Call ids of every function result in the conversation, in message order.
    /// </summary>
    private static IEnumerable<string> ResultIds(AgentLoop loop) =>
        loop.Messages.SelectMany(m => m.Contents).OfType<FunctionResultContent>().Select(r => r.CallId);

    [Fact]
    public async Task Calls_left_unrun_by_the_circuit_breaker_or_a_cancel_still_get_a_result()
    {
        // No tools are registered, so calling "Nope" fails. With a limit of one error, c2 is never
        // run, yet it must still receive a result.
        using var stopped = FunctionCallingLoop([new FunctionCallContent("c1", "Nope"), new FunctionCallContent("c2", "Nope")], 1);
        await stopped.RunAsync("go", new TestToolContext("/"), default);
        Assert.Equal(["c1", "c2"], ResultIds(stopped));

        // "sleep 5" outlasts the 300 ms token, so the run is cancelled while c1 is executing.
        using var cancelled = FunctionCallingLoop([new FunctionCallContent("c1", "Bash", new Dictionary<string, object?> { ["command"] = "sleep 5" })], 10, new BashTool());
        using var cts = new CancellationTokenSource(300);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.RunAsync("go", new TestToolContext("/"), cts.Token));
        // The cancelled call still receives a result, so each call in the history has a matching
        // result.
        Assert.Equal(["c1"], ResultIds(cancelled));
    }

    [Fact]
    public async Task Post_tool_hook_gets_the_input_and_the_result_each_as_one_word()
    {
        var dir = Directory.CreateTempSubdirectory("cyvaza-hook").FullName;
        // printf writes each argument followed by "|", so the output file shows where each
        // argument starts and ends.
        var hook = new HookDefinition(HookType.PostToolUse, null, "printf '%s|' {input} {result} > out.txt");
        // The input itself contains the text "{result}", which must not be replaced a second time.
        var input = JsonDocument.Parse("""{"command":"echo {result}"}""").RootElement;

        // The directory passed to HookRunner is where the command runs, so the relative out.txt is
        // written there.
        await new HookRunner([hook], dir, NullLogger<HookRunner>.Instance)
            .RunAsync(HookType.PostToolUse, new BashTool().Descriptor, input, default, new ToolResult("a  b"));

        // The input JSON, with its space and its literal "{result}", arrives as one argument. The
        // double space in "a  b" survives, so the result was passed as one word too.
        Assert.Equal("""{"command":"echo {result}"}|a  b|""", File.ReadAllText(Path.Combine(dir, "out.txt")));
        Directory.Delete(dir, true);
    }
}
