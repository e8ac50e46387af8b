/*
 * Runs every built-in tool end to end, the way the agent loop calls it. Build makes a fresh
 * ToolRegistry from CreateBuiltInTools, and Run serializes an anonymous object to JSON and
 * executes the named tool through ToolExecutor. Each tool runs with a TestToolContext rooted in a
 * per-instance temporary folder, which Put seeds with files. Tools that consult a model
 * (GitCommitMessage, Agent) get _client through _holder or _factory, take the replies queued on it
 * in order, and leave their requests in _client.Requests. xUnit builds a new instance for each
 * test, so every test has its own folder, and Dispose deletes it.
 */
using System.Diagnostics;
using System.Text.Json;
using CyvaZa.Core.Providers;
using CyvaZa.Core.SubAgents;
using CyvaZa.Core.Tools;
using CyvaZa.Core.Tools.BuiltIn;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyvaZa.Tests.Tools;

/// <summary>Each built-in tool run as AgentLoop runs it: by name through ToolExecutor, from the
/// registry CreateBuiltInTools builds, in a temporary working folder.</summary>
public sealed class BuiltInToolTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder under the system temp path, and
    /// every relative path the tests pass to a tool resolves against it through _context.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cyvaza-tools").FullName;
    private readonly TestToolContext _context;
    /// <summary>
    /// One client serves both the main model (_holder) and sub-agents (_factory, which has only
    /// this client and so always returns it), so queued replies are consumed by whichever asks
    /// first.
    /// </summary>
    private readonly ScriptedChatClient _client = new();
    private readonly FakeFactory _factory;
    private readonly ChatClientHolder _holder;

    public BuiltInToolTests()
    {
        // These fields depend on other instance fields, which a C# field initializer cannot
        // reference, so they are set here.
        _context = new TestToolContext(_dir);
        _factory = new FakeFactory(_client);
        _holder = new ChatClientHolder(_client, "local/main");
    }

    /// <summary>
    /// The recursive delete also removes any git repository, agent file or nested folder a test
    /// created.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Built with an empty start-up model, as the TUI does before /model.</summary>
    private ToolRegistry Build()
    {
        var registry = new ToolRegistry();
        // Custom agents are read from the temp folder on every Build, so an agent file written
        // before Run is picked up. Names compare case-insensitively, and ToDictionary throws if
        // two agents share a name.
        var custom_agents = CustomAgentLoader.LoadAll(_dir).ToDictionary(a => a.Name, a => a, StringComparer.OrdinalIgnoreCase);
        // The SubAgentRunner is given the same registry it is being registered into, and the empty
        // string is the start-up model.
        registry.RegisterRange(ToolRegistry.CreateBuiltInTools(new SubAgentRunner(_factory, registry, NullLoggerFactory.Instance), "", custom_agents, _holder));
        return registry;
    }

    /// <summary>
    /// A new registry and executor on each call. The anonymous object's property names become the
    /// JSON keys as written, null members such as include in the Grep test become JSON null, and
    /// "call-1" is the tool call id.
    /// </summary>
    private Task<ToolResult> Run(string tool, object input) =>
        new ToolExecutor(Build(), NullLogger<ToolExecutor>.Instance)
            .ExecuteAsync(tool, JsonSerializer.SerializeToElement(input), _context, CancellationToken.None, "call-1");

    private string Put(string relative_path, string content)
    {
        // Parent folders are created first so nested paths like "sub/deep/b.cs" work, and the
        // absolute path comes back for later asserts.
        var path = Path.Combine(_dir, relative_path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Each line is trimmed and empty lines are dropped, so trailing newlines and carriage returns
    /// do not affect comparisons.
    /// </summary>
    private static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    [Fact]
    public async Task Read_numbers_the_lines_from_offset_up_to_limit()
    {
        Put("a.txt", "one\ntwo\nthree\nfour\n");
        // offset 1 skips one line and limit 2 keeps two. Line numbers are 1-based and followed by
        // a tab, so "two" is shown as 2, and the unread fourth line marks the result truncated.
        var result = await Run("Read", new { file_path = "a.txt", offset = 1, limit = 2 });
        Assert.StartsWith("2\ttwo\n3\tthree\n", result.Content);
        Assert.True(result.WasTruncated);
    }

    [Fact]
    public async Task Write_creates_folders_and_returns_the_prior_text_for_the_diff()
    {
        // The first Write has to create d and e on the way; the second returns the text before and
        // after the write.
        await Run("Write", new { file_path = "d/e/a.txt", content = "old" });
        var result = await Run("Write", new { file_path = "d/e/a.txt", content = "new" });
        Assert.Equal(("old", "new"), (result.OldText, result.NewText));
        Assert.Equal("new", File.ReadAllText(Path.Combine(_dir, "d/e/a.txt")));
    }

    [Fact]
    public async Task Edit_needs_a_unique_match_unless_replace_all_and_returns_both_texts()
    {
        var path = Put("a.txt", "x = 1; x = 1; y = 2;");
        // "x = 1" occurs twice, so without replace_all the edit is refused with the count and the
        // file is left alone, as the next OldText shows.
        Assert.Contains("appears 2 times", (await Run("Edit", new { file_path = "a.txt", old_string = "x = 1", new_string = "x = 3" })).Content);
        var unique = await Run("Edit", new { file_path = "a.txt", old_string = "y = 2", new_string = "y = 4" });
        Assert.Equal(("x = 1; x = 1; y = 2;", "x = 1; x = 1; y = 4;"), (unique.OldText, unique.NewText));
        // With replace_all both occurrences change, on top of the earlier y edit.
        await Run("Edit", new { file_path = "a.txt", old_string = "x = 1", new_string = "x = 3", replace_all = true });
        Assert.Equal("x = 3; x = 3; y = 4;", File.ReadAllText(path));
        // An empty old_string must end in an error; WaitAsync fails the test after ten seconds
        // rather than letting a hang stall the run.
        Assert.True((await Run("Edit", new { file_path = "a.txt", old_string = "", new_string = "z" }).WaitAsync(TimeSpan.FromSeconds(10))).IsError);
    }

    [Fact]
    public async Task Bash_runs_in_the_working_directory_with_stderr_and_exit_code()
    {
        // pwd proves the shell runs in _dir; stderr appears under a "[stderr]" header, and exit 3
        // is both reported and flagged as an error.
        var result = await Run("Bash", new { command = "pwd; echo oops >&2; exit 3" });
        Assert.Contains(_dir, result.Content);
        Assert.Contains("[stderr]\noops", result.Content);
        Assert.Contains("[Exit code: 3]", result.Content);
        Assert.True(result.IsError);
    }

    [Fact]
    public async Task Glob_lists_newest_first_skips_build_folders_and_refuses_parent_patterns()
    {
        // old.cs is set an hour back so src/new.cs is the newest; bin/skip.cs must not be listed.
        File.SetLastWriteTimeUtc(Put("old.cs", ""), DateTime.UtcNow.AddHours(-1));
        Put("src/new.cs", "");
        Put("bin/skip.cs", "");
        // Paths come back relative with forward slashes, newest first.
        Assert.Equal(["src/new.cs", "old.cs"], Lines((await Run("Glob", new { pattern = "**/*.cs" })).Content));
        // A pattern that climbs out with ../ is an error.
        Assert.True((await Run("Glob", new { pattern = "../*" })).IsError);
    }

    [Fact]
    public async Task Grep_gives_the_same_matches_through_rg_and_the_dotnet_scan()
    {
        // Only a.txt and sub/deep/b.cs may match; the hidden folder, the bin folder and the file
        // with a NUL byte must be skipped by both search paths.
        Put("a.txt", "hello a\nbye");
        Put("sub/deep/b.cs", "hello b");
        Put(".hidden/c.txt", "hello c");
        Put("bin/d.cs", "hello d");
        Put("e.dat", "hello\0e");
        // Each row runs through the Grep tool and through GrepTool.FallbackGrep directly; sorting
        // the lines makes both comparisons independent of file order. Output lines are
        // path:line:text, and "hel+o" as a regex matches "hello".
        foreach (var (pattern, include, literal, expected) in new (string, string?, bool, string[])[]
        {
            ("hel+o", null, false, ["a.txt:1:hello a", "sub/deep/b.cs:1:hello b"]),
            ("hello", "*.cs", true, ["sub/deep/b.cs:1:hello b"]),
        })
        {
            var rg = await Run("Grep", new { pattern, include, literal });
            var scan = await GrepTool.FallbackGrep(pattern, include, literal, _context, CancellationToken.None);
            Assert.Equal(expected, Lines(rg.Content).Order());
            Assert.Equal(expected, Lines(scan.Content).Order());
        }
    }

    [Fact]
    public async Task LS_lists_folders_first_then_files_with_sizes()
    {
        // Two characters give "(2 B)"; the folder carries a trailing slash and the file's size
        // follows two spaces.
        Put("b.txt", "12");
        Directory.CreateDirectory(Path.Combine(_dir, "a"));
        Assert.Equal(["a/", "b.txt  (2 B)"], Lines((await Run("LS", new { })).Content));
    }

    [Fact]
    public async Task WebFetch_returns_the_page_as_text()
    {
        // The head's script must be dropped, the &amp; entity decoded, and the heading and
        // paragraph put on separate lines.
        using var server = new OneShotServer("text/html", "<html><head><script>x()</script></head><body><h1>Title</h1><p>Hello &amp; bye</p></body></html>");
        // server.Url ends with a slash, so this requests /page.
        var result = await Run("WebFetch", new { url = server.Url + "page" });
        Assert.Equal("Title\nHello & bye", result.Content);
    }

    [Fact]
    public async Task WebSearch_asks_the_searxng_endpoint_and_lists_results()
    {
        using var server = new OneShotServer("application/json", """{"results":[{"title":"Cyvaza","url":"https://x.example","content":"A coding agent"}]}""");
        // The old value is restored in finally because the variable is process-wide.
        var old_endpoint = Environment.GetEnvironmentVariable("SEARXNG_ENDPOINT");
        Environment.SetEnvironmentVariable("SEARXNG_ENDPOINT", server.Url);
        try
        {
            var result = await Run("WebSearch", new { query = "coding agent" });
            // The query goes to /search, percent-encoded (the space as %20), with format=json.
            Assert.Equal("/search?q=coding%20agent&format=json", server.RawUrl);
            // Each result is a numbered title, with its url and content indented on the lines
            // below.
            Assert.Equal("1. Cyvaza\n   https://x.example\n   A coding agent", result.Content);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SEARXNG_ENDPOINT", old_endpoint);
        }
    }

    [Fact]
    public async Task ApplyPatch_adds_changes_and_deletes_files()
    {
        var keep = Put("keep.txt", "a\nb\nc\nd\n");
        var gone = Put("gone.txt", "x\n");
        const string patch = "--- /dev/null\n+++ b/new/made.txt\n@@ -0,0 +1,2 @@\n+first\n+second\n"
            + "--- a/keep.txt\n+++ b/keep.txt\n@@ -2,2 +2,2 @@\n b\n-c\n+C\n"
            + "--- a/gone.txt\n+++ /dev/null\n@@ -1 +0,0 @@\n-x\n";
        Assert.False((await Run("ApplyPatch", new { patch })).IsError);
        Assert.Equal("first\nsecond\n", File.ReadAllText(Path.Combine(_dir, "new/made.txt")));
        Assert.Equal("a\nb\nC\nd\n", File.ReadAllText(keep));
        Assert.False(File.Exists(gone));

        // A removed line that starts with "-- " stays a hunk line, and the patch's last newline
        // adds no line.
        var one_file = await Run("ApplyPatch", new { patch = "--- a/keep.txt\n+++ b/keep.txt\n@@ -3 +3 @@\n-C\n+-- c\n" });
        // The result names the one changed file with its full text before and after; the new third
        // line is "-- c".
        Assert.Equal((keep, "a\nb\nC\nd\n", "a\nb\n-- c\nd\n"), (one_file.FilePath, one_file.OldText, one_file.NewText));
        // This hunk reverses the last change, so keep.txt gets back its first content.
        Assert.False((await Run("ApplyPatch", new { patch = "--- a/keep.txt\n+++ b/keep.txt\n@@ -3 +3 @@\n--- c\n+c\n" })).IsError);
        Assert.Equal("a\nb\nc\nd\n", File.ReadAllText(keep));
    }

    [Fact]
    public async Task NotebookEdit_replaces_one_cell_keeps_the_others_and_returns_the_new_text()
    {
        // Cell 0 is code with one source line; cell 1 is an empty code cell that gets replaced.
        var path = Put("n.ipynb", """{"cells":[{"cell_type":"code","source":["x = 1\n"],"outputs":[]},{"cell_type":"code","source":[]}],"nbformat":4}""");
        // cell_index is 0-based, and cell_type turns the replaced cell into markdown.
        var result = await Run("NotebookEdit", new { file_path = "n.ipynb", cell_index = 1, new_source = "# T\nbody", cell_type = "markdown" });
        // NewText is exactly the text written to disk.
        Assert.Equal(File.ReadAllText(path), result.NewText);
        var cells = JsonDocument.Parse(result.NewText!).RootElement.GetProperty("cells");
        Assert.Equal("x = 1\n", cells[0].GetProperty("source")[0].GetString());
        Assert.Equal("markdown", cells[1].GetProperty("cell_type").GetString());
        // new_source is split after each newline, the newline kept at the end of its piece, so "#
        // T\nbody" becomes two entries.
        Assert.Equal(["# T\n", "body"], cells[1].GetProperty("source").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task RenameReplace_renames_folders_files_and_contents()
    {
        // The old name appears in a folder name, a file name and the text of two files.
        Put("OldName/OldName.cs", "class OldName {}");
        var other = Put("other.txt", "uses OldName");
        await Run("RenameReplace", new { replacements = new[] { new { old = "OldName", @new = "NewName" } } });
        Assert.Equal("class NewName {}", File.ReadAllText(Path.Combine(_dir, "NewName/NewName.cs")));
        Assert.Equal("uses NewName", File.ReadAllText(other));
        // The old folder is gone, not merely copied.
        Assert.False(Directory.Exists(Path.Combine(_dir, "OldName")));

        // A new name that contains the old one renames the folder once, and the file stays in it.
        await Run("RenameReplace", new { replacements = new[] { new { old = "NewName", @new = "NewNameTwo" } } });
        Assert.True(File.Exists(Path.Combine(_dir, "NewNameTwo/NewNameTwo.cs")));
    }

    [Fact]
    public async Task GitCommitMessage_asks_the_model_about_the_diff()
    {
        // The folder is not yet a git repository, so no diff can be taken.
        Assert.Contains("Failed to get git diff", (await Run("GitCommitMessage", new { })).Content);
        // Runs git in the temp folder and waits for it; the commit passes name and email with -c,
        // so no git identity has to be configured.
        void Git(string arguments) => Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = _dir })!.WaitForExit();
        Git("init -q");
        Put("a.txt", "one\n");
        Git("add .");
        Git("-c user.name=t -c user.email=t@t commit -qm init");
        Put("a.txt", "two\n");
        // The reply has a subject, a blank line and a trailer, and only the subject line must come
        // back.
        _client.Replies.Enqueue([new TextContent("feat: change a\n\nCo-authored-by: Bot <b@b>")]);

        var result = await Run("GitCommitMessage", new { });

        Assert.Equal("feat: change a", result.Content);
        // The first message of the last request must hold the diff of the uncommitted change.
        Assert.Contains("+two", _client.Requests[^1].Messages[0].Text);
    }

    [Fact]
    public async Task Task_tools_create_update_and_list()
    {
        // The new task's id is the third space-separated word of TaskCreate's reply.
        var id = (await Run("TaskCreate", new { subject = "Write tests", priority = "high" })).Content.Split(' ')[2];
        await Run("TaskUpdate", new { task_id = id, status = "in_progress" });
        Assert.Contains($"[in_progress] {id}: Write tests", (await Run("TaskList", new { })).Content);
        // The priority given to TaskCreate is read back from TaskStore.Tasks under the returned
        // id.
        Assert.Equal("high", TaskStore.Tasks[id].Priority);
    }

    [Fact]
    public async Task Agent_runs_a_custom_agent_with_its_tools_on_the_current_model()
    {
        // Front matter names the agent, describes it and limits its tools to Read; the body
        // becomes its prompt.
        Put(".cyvaza/agents/reviewer.md", "---\nname: reviewer\ndescription: Reviews code\ntools: Read\n---\nYou review code.");
        Put("a.txt", "secret sauce");
        // The model is switched after the registry is built, to check that Agent uses the holder's
        // current model when it runs.
        _holder.Set(_client, "local/chosen-later");
        // The first reply makes the sub-agent call Read, and the second is its final answer.
        _client.Replies.Enqueue([new TextContent("<tool_call>\n<tool>Read</tool> <file_path>a.txt</file_path>\n</tool_call>")]);
        _client.Replies.Enqueue([new TextContent("Looks fine.")]);

        var result = await Run("Agent", new { agent_type = "reviewer", prompt = "Review a.txt" });

        Assert.Equal("Looks fine.", result.Content);
        // The factory was asked once, for the model set on the holder.
        Assert.Equal(["local/chosen-later"], _factory.Models);
        var messages = _client.Requests[^1].Messages;
        // The sub-agent's first message carries the agent's prompt and no Write tool, and its last
        // message holds the Read result.
        Assert.Contains("You review code.", messages[0].Text);
        Assert.DoesNotContain("**Write**", messages[0].Text);
        Assert.Contains("secret sauce", messages[^1].Text);
        // The Agent tool's description lists custom agents with their descriptions.
        Assert.Contains("reviewer (Reviews code)", Build().GetTool("Agent")!.Descriptor.Description);
    }

    [Fact]
    public async Task AskUserQuestion_returns_the_answer_from_the_context()
    {
        // TestToolContext answers "blue" by default, and the tool prefixes the answer.
        Assert.Equal("User responded: blue", (await Run("AskUserQuestion", new { question = "Which colour?" })).Content);
        Assert.Equal(["Which colour?"], _context.Questions);
    }

    [Fact]
    public async Task Plan_mode_tools_answer_and_ExitPlanMode_needs_a_plan()
    {
        Assert.Contains("Plan mode activated", (await Run("EnterPlanMode", new { })).Content);
        // ExitPlanMode with no plan argument fails.
        Assert.True((await Run("ExitPlanMode", new { })).IsError);
        Assert.Contains("1. Do it", (await Run("ExitPlanMode", new { plan = "1. Do it" })).Content);
    }

    [Fact]
    public async Task Paths_outside_the_working_directory_are_refused()
    {
        // A sibling whose name starts with the working folder's name, so a bare prefix check passes it.
        var outside = _dir + "-sibling.txt";
        // Each tool is pointed outside _dir, by absolute path to the sibling or by ".." as folder.
        foreach (var (tool, input) in new (string, object)[]
        {
            ("Read", new { file_path = outside }),
            ("Write", new { file_path = outside, content = "x" }),
            ("Edit", new { file_path = outside, old_string = "a", new_string = "b" }),
            ("NotebookEdit", new { file_path = outside, cell_index = 0, new_source = "x" }),
            ("LS", new { path = ".." }),
            ("RenameReplace", new { directory = "..", replacements = new[] { new { old = "a", @new = "b" } } }),
            ("ApplyPatch", new { patch = $"--- /dev/null\n+++ {outside}\n@@ -0,0 +1 @@\n+x\n" }),
        })
        {
            // The tool name is the assertion message, so a failure names the tool.
            Assert.True((await Run(tool, input)).IsError, tool);
        }
        // None of the writing tools may have created the sibling file.
        Assert.False(File.Exists(outside));
    }
}
