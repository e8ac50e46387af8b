/*
 * Reads markdown agent files from a user directory and a project directory and turns each one into
 * a SubAgentDefinition. LoadAll enumerates the .md files, passes each to ParseAgentFile and keeps
 * one definition per name. ParseAgentFile splits a file at its first two "---" markers. It reads
 * name, description, model and tools from the block between them by matching line prefixes, and
 * uses the remaining text as the system prompt.
 */
using Microsoft.Extensions.Logging;
using CyvaZa.Core.Config;

namespace CyvaZa.Core.SubAgents;

/// <summary>
/// Loads custom agent definitions from markdown files with YAML frontmatter.
/// Searches both user-level (~/.cyvaza/agents/) and project-level (.cyvaza/agents/).
/// </summary>
public static class CustomAgentLoader
{
    /// <summary>
    /// Load all custom agents from both user and project agent directories.
    /// </summary>
    public static IReadOnlyList<SubAgentDefinition> LoadAll(string working_directory, ILogger? logger = null)
    {
        // User agents are added before project agents, and a later definition replaces an earlier
        // one of the same name (ignoring case), since the callers key them by name and a duplicate
        // key would throw.
        var agents = new List<SubAgentDefinition>();
        var dirs = new[] { ConfigPaths.UserAgentsDir, ConfigPaths.AgentsDir(working_directory) };

        foreach (var dir in dirs)
        {
            // A missing directory is skipped without logging.
            if (!Directory.Exists(dir))
                continue;

            // Files are not sorted, so when two files in one directory share a name, which one
            // wins depends on the order the file system returns them in.
            foreach (var file in Directory.EnumerateFiles(dir, "*.md"))
            {
                var definition = ParseAgentFile(file, logger);
                if (definition is not null)
                {
                    agents.RemoveAll(a => string.Equals(a.Name, definition.Name, StringComparison.OrdinalIgnoreCase));
                    agents.Add(definition);
                }
            }
        }

        return agents;
    }

    private static SubAgentDefinition? ParseAgentFile(string path, ILogger? logger)
    {
        try
        {
            var content = File.ReadAllText(path);
            if (!content.StartsWith("---"))
                return null;

            // The search starts at index 3 so the opening marker is not matched again.
            var end_index = content.IndexOf("---", 3, StringComparison.Ordinal);
            if (end_index < 0) return null;

            // For "---\nname: x\n---\nBody", the block is "name: x" and the body is "Body".
            var yaml_block = content[3..end_index].Trim();
            var body = content[(end_index + 3)..].Trim();

            string? name = null;
            string? description = null;
            string? model = null;
            var allowed_tools = new List<string>();

            // TrimEntries also strips the trailing carriage return from CRLF lines. If a key is
            // repeated, the last line with that key sets its value.
            foreach (var line in yaml_block.Split('\n', StringSplitOptions.TrimEntries))
            {
                if (line.StartsWith("name:", StringComparison.OrdinalIgnoreCase))
                    name = line[5..].Trim().Trim('"', '\'');
                else if (line.StartsWith("description:", StringComparison.OrdinalIgnoreCase))
                    description = line["description:".Length..].Trim().Trim('"', '\'');
                else if (line.StartsWith("model:", StringComparison.OrdinalIgnoreCase))
                    model = line[6..].Trim().Trim('"', '\'');
                else if (line.StartsWith("tools:", StringComparison.OrdinalIgnoreCase))
                {
                    var raw = line[6..].Trim();

                    // Handle list items on subsequent lines
                    if (raw.StartsWith('[') && !raw.Contains(']'))
                    {
                        var sb = new System.Text.StringBuilder(raw);
                        // The block is split again and skipped forward to the first line equal to
                        // the current one. Following lines are then appended until one contains
                        // ']', so "tools: [Read," followed by "Grep]" becomes "[Read, Grep]".
                        foreach (var next_line in yaml_block.Split('\n', StringSplitOptions.TrimEntries)
                            .SkipWhile(l => l != line).Skip(1))
                        {
                            sb.Append(' ').Append(next_line);
                            if (next_line.Contains(']')) break;
                        }

                        raw = sb.ToString();
                    }

                    // "[Read, \"Grep\"]" becomes the list Read, Grep: empty entries are dropped
                    // and quotes are removed.
                    raw = raw.Trim('[', ']');
                    allowed_tools = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(t => t.Trim('"', '\''))
                        .ToList();
                }
            }

            // A file named reviewer.md with no name key becomes the agent "reviewer".
            if (string.IsNullOrWhiteSpace(name))
                name = Path.GetFileNameWithoutExtension(path);

            return new SubAgentDefinition(
                Name: name,
                Description: description ?? $"Custom agent: {name}",
                SystemPrompt: body,
                AllowedTools: allowed_tools.Count > 0 ? allowed_tools : ["Read", "Glob", "Grep", "LS"],
                Model: model);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger?.LogWarning("Could not read agent file {Path}: {Message}", path, ex.Message);
            return null;
        }
        catch (FormatException ex)
        {
            logger?.LogWarning("Could not parse agent file {Path}: {Message}", path, ex.Message);
            return null;
        }
    }
}
