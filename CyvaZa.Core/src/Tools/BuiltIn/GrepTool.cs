using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CliWrap.Buffered;

namespace CyvaZa.Core.Tools.BuiltIn;

/// <summary>
/// Tool that searches file contents with ripgrep when it runs, and with a .NET line scan as a
/// fallback. Both skip hidden, binary and build or dependency folders and report paths the same
/// way; only ripgrep also honours .gitignore files inside a git repository.
/// </summary>
public sealed class GrepTool : ITool
{
    private const int MaxResults = ToolConstants.MaxGrepMatches;
    private const int MaxPatternLength = 1000;

    public ToolDescriptor Descriptor { get; } = new(
        "Grep",
        "Searches file contents using regex (or literal text). Returns matching file paths with line numbers and content. Limited to 100 matches.",
        Schema,
        false, false, ToolCategory.BuiltIn);

    private static readonly JsonElement Schema = JsonDocument.Parse("""
    {
        "type": "object",
        "properties": {
            "pattern": { "type": "string", "description": "Regex pattern to search for" },
            "include": { "type": "string", "description": "File glob filter (e.g. '*.cs', '*.json'). Optional." },
            "literal": { "type": "boolean", "description": "If true, treat pattern as literal text instead of regex. Default false." }
        },
        "required": ["pattern"]
    }
    """).RootElement.Clone();

    public async Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        var pattern = input.TryGetProperty("pattern", out var pv) ? pv.GetString() : null;
        var include = input.TryGetProperty("include", out var iv) ? iv.GetString() : null;
        var literal = input.TryGetProperty("literal", out var lv) && lv.GetBoolean();

        if (string.IsNullOrWhiteSpace(pattern))
        {
            return new ToolResult("pattern is required", IsError: true, IsRecoverable: true);
        }

        try
        {
            // Try ripgrep first
            var args = new List<string>
            {
                "--line-number",
                "--no-heading",
                "--color=never",
                $"--max-count={MaxResults}",
            };
            if (literal)
                args.Add("--fixed-strings");
            if (!string.IsNullOrEmpty(include))
            {
                args.Add("--glob");
                args.Add(include);
            }
            // The folders the .NET scan excludes; ripgrep skips hidden ones such as .git itself.
            args.AddRange(["--glob=!node_modules/", "--glob=!bin/", "--glob=!obj/"]);
            // "--" ends option parsing, so a pattern that begins with "-" is taken as the pattern
            // and not as a flag.
            args.Add("--");
            args.Add(pattern);
            args.Add(".");

            var result = await CliWrap.Cli.Wrap(ResolveRg())
                .WithArguments(args)
                .WithWorkingDirectory(context.WorkingDirectory)
                .WithValidation(CliWrap.CommandResultValidation.None)
                .ExecuteBufferedAsync(cancellation_token);

            // Ripgrep exits with 1 when nothing matched and 2 on errors, so only codes other than
            // 0 and 1 fall back to the .NET search.
            if (result.ExitCode == 1)
            {
                return new ToolResult("No matches found.",
                    StructuredOutput: BuildStructuredHits(pattern, Array.Empty<(string Path, int LineNumber, string Text)>(), false));
            }

            if (result.ExitCode != 0 && result.ExitCode != 1)
            {
                // rg failed, fall back to pure .NET
                return await FallbackGrep(pattern, include, literal, context, cancellation_token);
            }

            // Ripgrep names files "./dir/file" and its --max-count caps each file, so the prefix
            // is dropped and the total cut to MaxResults, as the .NET scan reports them.
            var hit_lines = result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var truncated = hit_lines.Length > MaxResults;
            var output = string.Join("\n", hit_lines.Take(MaxResults).Select(l => l.StartsWith("./") ? l[2..] : l)) + "\n";
            if (output.Length > ToolConstants.MaxOutputBytes)
            {
                // The truncation note starts with "[", which ParseRgHits skips, so the note does
                // not become a bogus hit.
                output = output.Substring(0, ToolConstants.MaxOutputBytes) + "\n[Output truncated]";
                truncated = true;
            }
            var structured = BuildStructuredHits(pattern, ParseRgHits(output), truncated);
            return new ToolResult(output, WasTruncated: truncated, StructuredOutput: structured);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // rg not available, fall back to pure .NET
            return await FallbackGrep(pattern, include, literal, context, cancellation_token);
        }
    }

    internal static Task<ToolResult> FallbackGrep(string pattern, string? include, bool literal, IToolContext context, CancellationToken cancellation_token)
    {
        try
        {
            // The length cap applies only to regex mode; literal text is escaped and cannot
            // backtrack.
            if (!literal && pattern.Length > MaxPatternLength)
                return Task.FromResult(new ToolResult($"Regex pattern exceeds maximum length ({MaxPatternLength} chars)", IsError: true, IsRecoverable: true));

            // Literal patterns get no timeout; regex patterns time out after 5 s, and the timeout
            // exception aborts the whole search through the outer catch, not just one file.
            var regex = literal
                ? new Regex(Regex.Escape(pattern), RegexOptions.Compiled)
                : new Regex(pattern, RegexOptions.Compiled, TimeSpan.FromSeconds(5));
            var matcher = new Microsoft.Extensions.FileSystemGlobbing.Matcher();
            // A glob without a slash matches file names at any depth, as ripgrep's --glob does.
            matcher.AddInclude(string.IsNullOrEmpty(include) ? "**/*" : include.Contains('/') ? include : "**/" + include);
            matcher.AddExclude("**/node_modules/**");
            matcher.AddExclude("**/.git/**");
            matcher.AddExclude("**/bin/**");
            matcher.AddExclude("**/obj/**");

            var root = new Microsoft.Extensions.FileSystemGlobbing.Abstractions.DirectoryInfoWrapper(
                new DirectoryInfo(context.WorkingDirectory));
            var result = matcher.Execute(root);

            var sb = new StringBuilder();
            var matchCount = 0;
            foreach (var file in result.Files)
            {
                if (matchCount >= MaxResults)
                    break;
                cancellation_token.ThrowIfCancellationRequested();
                // Hidden files and folders are skipped, as ripgrep skips them.
                if (file.Path.Split('/').Any(segment => segment.StartsWith('.')))
                    continue;

                var fullPath = Path.Combine(context.WorkingDirectory, file.Path);
                try
                {
                    // Each file is read whole into memory; files that cannot be read or decoded as
                    // text lines are skipped silently, and so are binary ones (a NUL), as in ripgrep.
                    var lines = File.ReadAllLines(fullPath);
                    if (lines.Any(line => line.Contains('\0')))
                        continue;
                    for (var i = 0; i < lines.Length && matchCount < MaxResults; i++)
                    {
                        if (regex.IsMatch(lines[i]))
                        {
                            sb.AppendLine($"{file.Path}:{i + 1}:{lines[i]}");
                            matchCount++;
                        }
                    }
                }
                catch
                {
                    // skip unreadable files
                }
            }

            if (matchCount == 0)
                return Task.FromResult(new ToolResult("No matches found.",
                    StructuredOutput: BuildStructuredHits(pattern, Array.Empty<(string Path, int LineNumber, string Text)>(), false)));
            var fallbackText = sb.ToString();
            // Reaching exactly 100 matches counts as truncated, even when no further match exists.
            var fallbackTruncated = matchCount >= MaxResults;
            var fallbackStructured = BuildStructuredHits(pattern, ParseRgHits(fallbackText), fallbackTruncated);
            return Task.FromResult(new ToolResult(fallbackText, WasTruncated: fallbackTruncated, StructuredOutput: fallbackStructured));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult($"Error searching: {ex.Message}", IsError: true));
        }
    }

    /// <summary>Parses <c>rg --line-number</c> output into (path, lineNumber, text) tuples.</summary>
    private static IReadOnlyList<(string Path, int LineNumber, string Text)> ParseRgHits(string output)
    {
        if (string.IsNullOrEmpty(output))
            return Array.Empty<(string, int, string)>();

        var hits = new List<(string, int, string)>();
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Lines starting with "[" are skipped so that appended notes such as "[Output
            // truncated]" are not parsed as hits.
            if (line.Length == 0 || line.StartsWith('['))
                continue;
            // The path is taken up to the first colon, so a path containing a colon is split
            // wrongly or skipped when the middle part is not an integer.
            var firstColon = line.IndexOf(':');
            if (firstColon <= 0)
                continue;
            var secondColon = line.IndexOf(':', firstColon + 1);
            if (secondColon <= firstColon)
                continue;
            var path = line[..firstColon];
            if (!int.TryParse(line.Substring(firstColon + 1, secondColon - firstColon - 1), out var lineNumber))
                continue;
            var text = line[(secondColon + 1)..];
            hits.Add((path, lineNumber, text));
        }
        return hits;
    }

    private static JsonElement BuildStructuredHits(string pattern, IReadOnlyList<(string Path, int LineNumber, string Text)> hits, bool truncated)
    {
        return JsonSerializer.SerializeToElement(new
        {
            pattern,
            truncated,
            hits = hits.Select(h => new { path = h.Path, lineNumber = h.LineNumber, text = h.Text }).ToArray(),
        });
    }

    // Resolve rg path: prefer well-known locations over $PATH (which may be minimal under launchd)
    private static string ResolveRg()
    {
        // These are checked in order and the first existing file wins; when none exists, PATH
        // lookup is used instead.
        string[] candidates = ["/opt/homebrew/bin/rg", "/usr/local/bin/rg", "/usr/bin/rg"];
        foreach (var c in candidates)
            if (File.Exists(c)) return c;
        return "rg"; // fallback to PATH
    }
}
