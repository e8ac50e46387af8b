/*
 * Reads the command and timeout from the JSON input, runs bash under a token that fires on timeout
 * or caller cancellation, and folds stdout, stderr and any non-zero exit code into one text
 * result. Output longer than ToolConstants.MaxOutputBytes chars is cut with a note. A timeout or
 * other failure becomes an error result, while caller cancellation is rethrown.
 */
using System.Text;
using System.Text.Json;
using CliWrap;
using CliWrap.Buffered;

namespace CyvaZa.Core.Tools.BuiltIn;

/// <summary>
/// Runs the command through "bash -c" in the working directory and returns stdout and stderr
/// together.
/// </summary>
public sealed class BashTool : ITool
{
    public async Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        var command = input.TryGetProperty("command", out var cmd_element)
            ? cmd_element.GetString() : null;

        if (string.IsNullOrWhiteSpace(command))
        {
            return new ToolResult("command is required", IsError: true, IsRecoverable: true);
        }

        // A missing or non-integer timeout falls back to 120000 ms.
        var timeout_ms = input.TryGetProperty("timeout", out var timeout_element) && timeout_element.TryGetInt32(out var timeout_value)
            ? timeout_value : ToolConstants.DefaultTimeoutMs;

        // A zero timeout would cancel before the command starts, and most negative values would
        // make the CancellationTokenSource constructor throw, so both are refused up front.
        if (timeout_ms <= 0)
        {
            return new ToolResult("timeout must be a positive integer", IsError: true, IsRecoverable: true);
        }

        try
        {
            using var timeout_cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeout_ms));
            // The linked token fires on either the caller's cancellation or the timeout. The catch
            // filters below use this to tell them apart.
            using var linked_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation_token, timeout_cts.Token);

            // The command goes in as a single argument after "-c", so bash parses it and not the
            // host. With validation off, a non-zero exit does not throw; it is reported below
            // instead.
            var result = await Cli.Wrap("bash")
                .WithArguments(["-c", command])
                .WithWorkingDirectory(context.WorkingDirectory)
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync(linked_cts.Token);

            var output = new StringBuilder();
            if (!string.IsNullOrEmpty(result.StandardOutput))
            {
                // AppendLine adds a newline even when the output already ends with one, so a blank
                // line can separate the stdout and stderr sections.
                output.AppendLine(result.StandardOutput);
            }
            if (!string.IsNullOrEmpty(result.StandardError))
            {
                output.AppendLine("[stderr]");
                output.AppendLine(result.StandardError);
            }

            if (result.ExitCode != 0)
            {
                // The leading "\n" plus AppendLine puts a blank line before the exit code marker.
                output.AppendLine($"\n[Exit code: {result.ExitCode}]");
            }

            var text = output.ToString();
            var was_truncated = false;
            const int max_bytes = ToolConstants.MaxOutputBytes;

            // The limit counts UTF-16 chars, not bytes, despite the wording of the message.
            if (text.Length > max_bytes)
            {
                var byte_count = text.Length;
                // The KB figure uses integer division by 1000, so any remainder is dropped.
                text = text[..max_bytes] + $"\n[Output truncated from {byte_count} bytes to {max_bytes / 1000}KB]";
                was_truncated = true;
            }

            // Any non-zero exit code marks the result as an error, even when output was produced.
            return new ToolResult(text, IsError: result.ExitCode != 0, WasTruncated: was_truncated);
        }
        catch (OperationCanceledException) when (!cancellation_token.IsCancellationRequested)
        {
            // Only a timeout reaches this point: the linked token fired while the caller's token
            // had not.
            return new ToolResult($"Command timed out after {timeout_ms}ms", IsError: true);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation propagates rather than becoming a result, so the caller sees the
            // cancel.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as bash failing to start, is reported with the exception's
            // type name and message.
            return new ToolResult($"Error executing command ({ex.GetType().Name}): {ex.Message}", IsError: true);
        }
    }

    /// <summary>
    /// Clone makes the element independent of the parsed JsonDocument, so it can be kept in a
    /// static field.
    /// </summary>
    private static readonly JsonElement Schema = JsonDocument.Parse("""
        {
            "type": "object",
            "properties": {
                "command": { "type": "string", "description": "The bash command to execute" },
                "timeout": { "type": "integer", "description": "Timeout in milliseconds. Defaults to 120000 (2 minutes)." }
            },
            "required": ["command"]
        }
        """).RootElement.Clone();

    /// <summary>
    /// Marked mutating and permission-gated, since any shell command can change files.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new(
        Name: "Bash",
        Description: "Executes a bash command in the working directory. Returns stdout and stderr. Use for running builds, tests, git commands, and other shell operations.",
        InputSchema: Schema,
        IsMutating: true,
        RequiresPermission: true,
        ToolCategory.BuiltIn);
}
