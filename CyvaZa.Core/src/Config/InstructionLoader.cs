/*
 * Gathers instruction text from a fixed list of user-level and working-directory files into one
 * string. Each readable, non-empty file adds a heading with its file name followed by its trimmed
 * text. Missing files are skipped, and read failures are logged and skipped, so the result is an
 * empty string when nothing is found.
 */
using Microsoft.Extensions.Logging;

namespace CyvaZa.Core.Config
{
    /// <summary>
    /// Loads agent instructions from known instruction files.
    /// The equivalent of Claude Code's <c>CLAUDE.md</c> loading.
    /// </summary>
    public static class InstructionLoader
    {
        /// <summary>
        /// Loads instructions from all known locations, ordered from most
        /// general to most specific. Later entries can override earlier ones.
        /// </summary>
        public static string Load(string working_directory, ILogger? logger = null)
        {
            var content = new System.Text.StringBuilder();

            // Sections are appended in exactly this order: user-level files first, then the
            // working directory's files, ending with the local file. Nothing is merged or
            // deduplicated.
            string[] candidates =
            [
                Path.Combine(ConfigPaths.UserConfigDir, "AGENTS.md"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "CLAUDE.md"),
                Path.Combine(working_directory, "AGENTS.md"),
                Path.Combine(working_directory, ".cyvaza", "AGENTS.md"),
                Path.Combine(working_directory, "CLAUDE.md"),
                Path.Combine(working_directory, ".claude", "CLAUDE.md"),
                Path.Combine(working_directory, ".cyvaza", "agents.local.md"),
            ];

            foreach (string candidate in candidates)
            {
                // A file deleted between this check and the read raises FileNotFoundException,
                // which is an IOException and so lands in the first handler.
                if (!File.Exists(candidate))
                {
                    continue;
                }

                try
                {
                    // Because of the trim, a file holding only whitespace adds no section at all.
                    string text = File.ReadAllText(candidate).Trim();

                    if (text.Length > 0)
                    {
                        // The heading uses only the file name, so same-named candidates in
                        // different folders get identical headings.
                        _ = content.AppendLine($"# Instructions from {Path.GetFileName(candidate)}");
                        _ = content.AppendLine();
                        _ = content.AppendLine(text);
                        _ = content.AppendLine();
                    }
                }
                catch (IOException ex)
                {
                    logger?.LogWarning("Could not read instruction file {Path}: {Message}", candidate, ex.Message);
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger?.LogWarning("Permission denied reading {Path}: {Message}", candidate, ex.Message);
                }
            }

            return content.ToString();
        }
    }
}
