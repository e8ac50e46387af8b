/*
 * Runs git diff in the context's working directory, on staged changes or on all changes against
 * HEAD, with style, font and minified files excluded. It shrinks that diff with TruncateDiff and
 * asks the chat client the holder currently holds for a conventional-commit message. Git failures,
 * an empty diff, no model, an empty reply and model exceptions each come back as error results,
 * while cancellation during the model call is rethrown.
 */
using System.Text.Json;
using CyvaZa.Core.Providers;
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.AI;

namespace CyvaZa.Core.Tools.BuiltIn;

public sealed class GitCommitMessageTool : ITool
{
    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Read on every call rather than captured once, so a model chosen after construction is the
    /// one used.
    /// </summary>
    private IChatClientHolder _holder;

    public GitCommitMessageTool(IChatClientHolder holder)
    {
        _holder = holder;
        // Schema is a static field declared below, but static initializers run before any instance
        // is built, so it is already set here.
        Descriptor = new ToolDescriptor(
            "GitCommitMessage",
            "Generates a git commit message by analyzing the current diff with the AI model. Returns the commit message text following conventional commits format.",
            Schema,
            false, false, ToolCategory.BuiltIn);
    }

    private static readonly JsonElement Schema = JsonDocument.Parse("""
    {
        "type": "object",
        "properties": {
            "staged_only": { "type": "boolean", "description": "If true, generate message from staged changes only (git diff --cached). If false (default), use all changes vs HEAD." }
        }
    }
    """).RootElement.Clone();

    public async Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        // A missing staged_only means all changes against HEAD; a non-boolean value makes
        // GetBoolean throw here, outside any try.
        var stagedOnly = input.TryGetProperty("staged_only", out var sv) && sv.GetBoolean();

        string diff;
        try
        {
            // Get diff: staged only, or all changes vs HEAD
            diff = await GetGitDiffAsync(context.WorkingDirectory, stagedOnly, cancellation_token);
        }
        catch (Exception ex)
        {
            // This catch also takes a cancellation while git runs, reporting it as an error result
            // rather than rethrowing it.
            return new ToolResult($"Failed to get git diff ({ex.GetType().Name}): {ex.Message}", IsError: true);
        }

        if (string.IsNullOrWhiteSpace(diff))
        {
            return new ToolResult("No changes detected.", IsError: true, IsRecoverable: true);
        }

        // Truncate large diffs for token efficiency
        var truncatedDiff = TruncateDiff(diff);

        var prompt = $$"""
          Generate a concise, high-quality git commit message following conventional commits (without scopes) if possible, based on this diff:

          {{truncatedDiff}}

          Return ONLY the commit message text.
          Do not include any markdown formatting like code blocks.
          Do not go too much into technical details, like specific variable naming for example, stay a bit more higher level.
          Do not write like a typical AI.
          """;

        var chat_client = _holder.Current;

        if (chat_client == null)
        {
            return new ToolResult(
                "No model configured. Run /model to choose one before generating commit messages.",
                IsError: true,
                IsRecoverable: true);
        }

        try
        {
            var response = await chat_client.GetResponseAsync(
                new ChatMessage(ChatRole.User, prompt),
                cancellationToken: cancellation_token);

            var text = response.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                return new ToolResult("Failed to generate commit message: empty response from model.", IsError: true, IsRecoverable: true);
            }

            // Strip any "Co-authored-by:" footer lines
            var lines = text.Split('\n');
            // Lines are matched case-insensitively after their leading whitespace; a trailing '\r'
            // left by splitting on '\n' stays on the kept lines.
            text = string.Join("\n", lines.Where(line => !line.TrimStart().StartsWith("Co-authored-by:", StringComparison.OrdinalIgnoreCase))).Trim();

            return new ToolResult(text);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new ToolResult(
                $"Failed to generate commit message ({ex.GetType().Name}): {ex.Message}",
                IsError: true);
        }
    }

    // Files with noisy diffs that add no value for commit messages
    private static readonly string[] DiffExclusions =
    [
        ":!*.css", ":!*.css.map",
        ":!*.ttf", ":!*.woff", ":!*.woff2", ":!*.eot"
      , ":!*.min.*",
    ];

    /// <summary>
    /// A nonzero exit code (not a repository, or no commit yet to diff against HEAD) throws with
    /// git's own message, so it is reported as a failure and not as "No changes detected.".
    /// </summary>
    private static async Task<string> GetGitDiffAsync(string working_directory, bool staged_only, CancellationToken cancellation_token)
    {
        // With staged_only true this is git diff --cached plus the exclusions; each ':!' entry is
        // a git pathspec that leaves matching files out.
        string[] args =
        [
            "diff",
            .. staged_only ? new[] { "--cached" } : new[] { "HEAD" },
            .. DiffExclusions
        ];

        // Validation is off so a nonzero exit does not throw inside CliWrap; the exit code is
        // checked below instead.
        var result = await Cli.Wrap("git")
                             .WithArguments(args)
                             .WithWorkingDirectory(working_directory)
                             .WithValidation(CommandResultValidation.None)
                             .ExecuteBufferedAsync(cancellation_token);

        return result.ExitCode == 0 ? result.StandardOutput : throw new InvalidOperationException(result.StandardError.Trim());
    }

    private const int MaxDiffSize = 100_000; // Max chars to send to model

    /// <summary>
    /// Splits the diff into per-file sections at each newline followed by "diff ", then, while
    /// their total length exceeds MaxDiffSize, removes the largest. A deleted-file section (+++
    /// /dev/null) weighs four times its length and is dropped; any other is put back cut to 5,000
    /// characters, or to 70% if no longer. Sections of 120,000 and 3,000 become 5,000 and 3,000,
    /// and the loop stops.
    /// </summary>
    public static string TruncateDiff(string diff)
    {
        // A set, so sections with identical text are kept only once.
        var diffs = new HashSet<string>();

        foreach (var o in diff.Split("\ndiff ").Select((o, i) => i == 0 ? o : "diff " + o))
            diffs.Add(o);

        while (diffs.Count != 0 && diffs.Sum(o => (long)o.Length) > MaxDiffSize)
        {
            var trunc_one = diffs.OrderByDescending(o =>
                    o.Contains("""+++ /dev/null""") ? o.Length * 4 : o.Length).First();

            diffs.Remove(trunc_one);

            if (!trunc_one.Contains("""+++ /dev/null"""))
            {
                var trunc_to = trunc_one.Length > 5_000 ? trunc_one[..5_000] : (trunc_one.Length >= 2 ? trunc_one[..(int)(trunc_one.Length * 0.7)] : trunc_one);
                diffs.Add(trunc_to);
            }
        }

        // Sections are joined in default string order, not git's order, which for "diff --git a/"
        // headers follows the paths.
        return string.Join("\n", diffs.Order());
    }
}
