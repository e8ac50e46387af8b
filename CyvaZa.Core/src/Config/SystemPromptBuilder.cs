/*
 * Assembles one system prompt string from a fixed introduction, an environment block, XML
 * tool-calling rules with worked examples, generated tool descriptions, guidelines and optional
 * extra instructions. The tool text comes from ToolPromptGenerator, which is given every
 * registered tool. Plan mode and the allowed-name list are passed to it unchanged. Only the
 * working directory, the extra roots, the platform, the tool text and the instructions vary
 * between calls; everything else is literal text.
 */
using CyvaZa.Core.Tools;

namespace CyvaZa.Core.Config
{
    /// <summary>
    /// Builds the system prompt that tells the LLM who it is, what tools it has
    /// and how to use them. This is critical — without a system prompt the LLM
    /// doesn't know about XML tool calling.
    /// </summary>
    public static class SystemPromptBuilder
    {
        /// <summary>
        /// Builds the full system prompt from base instructions, tool prompts and
        /// any additional agent instructions (from AGENTS.md, etc.).
        /// </summary>
        public static string Build(
            string working_directory,
            ToolRegistry tool_registry,
            string? instructions = null,
            string[]? additional_directories = null,
            bool is_plan_mode = false,
            IReadOnlyList<string>? allowed_tool_names = null)
        {
            // All registered tools are handed over unfiltered, so any narrowing by plan mode or by
            // allowed names has to happen inside the generator.
            string tool_prompt = ToolPromptGenerator.Generate(tool_registry.GetAllTools(), is_plan_mode, allowed_tool_names);

            // Null, empty or whitespace-only instructions add nothing. Otherwise a blank line and
            // an Instructions heading precede the text, which ends the prompt, after the
            // guidelines.
            string instructions_section = string.IsNullOrWhiteSpace(instructions)
                ? ""
                : $"""

                # Instructions
                {instructions}
                """;

            // Each extra root becomes its own bullet directly under the working directory line.
            // For example, roots a and b add "- Additional workspace root: a" and "- Additional
            // workspace root: b". A null or empty array adds nothing.
            string additional_dirs_section = additional_directories is { Length: > 0 }
                ? "\n" + string.Join("\n", additional_directories.Select(d => $"- Additional workspace root: {d}"))
                : "";

            // The raw string literal removes the indentation of its closing quotes from every
            // line, so the prompt starts at column zero. The examples show the model that values
            // may hold angle brackets, generics and closing tags. The Platform line prints the
            // PlatformID enum name, such as Win32NT or Unix.
            return $"""
                You are cyvaza, an expert software developer in a terminal.
                You solve coding tasks by reading, searching, and editing code. Explore first, then act. Be concise.

                # Environment
                - Working directory: {working_directory}{additional_dirs_section}
                - Platform: {Environment.OSVersion.Platform}

                # Tools
                Call tools using XML tags. You may call multiple tools per response.
                Each tool call must be wrapped in <tool_call>...</tool_call> tags.
                The tool name goes in <tool>...</tool>. Parameters use their own tags.
                Parameter values may contain arbitrary text — code, HTML, markdown.
                The parser uses greedy matching: the last </paramname> before
                </tool_call> closes the parameter, so embedded close tags are safe.

                {tool_prompt}

                Format example:
                <tool_call>
                <tool>Read</tool>
                <file_path>/src/example.cs</file_path>
                </tool_call>

                Example with HTML content (note: </content> inside the value is
                fine — only the last </content> before </tool_call> closes it):
                <tool_call>
                <tool>Write</tool>
                <file_path>/src/page.html</file_path>
                <content><!DOCTYPE html>
                <html><body><p>hello</p></body></html></content>
                </tool_call>

                Example editing code with generics:
                <tool_call>
                <tool>Edit</tool>
                <file_path>/src/x.cs</file_path>
                <old_string>List<int> xs = new();</old_string>
                <new_string>List<int> xs = [1, 2, 3];</new_string>
                </tool_call>

                # Guidelines
                - Read files before modifying them
                - Use Glob to find files, Grep to search content
                - Prefer Edit for targeted changes, Write only for new files
                - Report errors honestly, adapt when tools fail
                - Don't add features or abstractions beyond what's asked
                {instructions_section}
                """;
        }
    }
}
