using System.Text.Json;
using CyvaZa.Acp.Client;
using CyvaZa.Acp.Server;
using CyvaZa.Core.Tools;
using Microsoft.Extensions.Logging;

namespace CyvaZa.Acp.Tools;

/// <summary>
/// Decorator over <see cref="FileWriteTool"/> that routes file writes through
/// ACP's <c>fs/write_text_file</c> when the session's <c>SessionId</c> is
/// available — i.e. when running under <see cref="AcpServer"/>. The model
/// sees the same <c>Write</c> tool descriptor either way; the routing is
/// invisible to the LLM.
///
/// We still mirror the write to disk locally so that a subsequent local
/// <c>Read</c> always sees the new content.
///
/// The result carries the prior and new content so the editor can render
/// the change.
/// </summary>
public sealed class IdeWriteTool : ITool
{
    private readonly ITool _fallback;
    private readonly AcpServer _server;
    private readonly ILogger<IdeWriteTool>? _logger;

    public IdeWriteTool(ITool fallback, AcpServer server, ILogger<IdeWriteTool>? logger = null)
    {
        _fallback = fallback;
        _server = server;
        _logger = logger;
    }

    public ToolDescriptor Descriptor => _fallback.Descriptor;

    public async Task<ToolResult> ExecuteAsync(
        JsonElement input,
        IToolContext context,
        CancellationToken cancellation_token)
    {
        string? file_path = input.TryGetProperty("file_path", out JsonElement pathEl) ? pathEl.GetString() : null;
        // Null content goes to the local tool so it reports the error. An empty string is a valid
        // write and goes to the IDE.
        string? content = input.TryGetProperty("content", out JsonElement contentEl) ? contentEl.GetString() : null;

        if (string.IsNullOrWhiteSpace(file_path) || content is null)
        {
            return await _fallback.ExecuteAsync(input, context, cancellation_token);
        }

        if (!Path.IsPathRooted(file_path))
        {
            file_path = Path.Combine(context.WorkingDirectory, file_path);
        }
        file_path = Path.GetFullPath(file_path);

        string? session_id = (context as ISessionAware)?.SessionId;
        if (session_id is null)
        {
            return await _fallback.ExecuteAsync(input, context, cancellation_token);
        }

        // Capture the prior content for the diff carried in the result.
        string? old_text = null;
        try
        {
            // old_text stays null both for a new file and for one that could not be read, so the
            // result cannot tell these apart.
            if (File.Exists(file_path))
            {
                old_text = await File.ReadAllTextAsync(file_path, cancellation_token);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogDebug(ex, "Could not read prior content of {Path} for diff", file_path);
        }

        try
        {
            // The IDE write comes before the local mirror. This try also covers the mirror, so a
            // mirror failure reaches the fallback even after the IDE accepted the content.
            await _server.WriteTextFileAsync(session_id, file_path, content, cancellation_token);

            // Mirror to disk: keeps the local FS truth-source aligned with
            // whatever the IDE acknowledged. Skipping this would leave a
            // model that re-reads the same path right after a write with
            // the pre-write disk state.
            string? directory = Path.GetDirectoryName(file_path);
            // GetDirectoryName returns null for a root path, which has no directory to create.
            if (directory is not null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            await File.WriteAllTextAsync(file_path, content, cancellation_token);

            // Surface the diff so the editor sees what changed.
            return new ToolResult(
                Content: $"Successfully wrote {content.Length} bytes to {file_path}",
                FilePath: file_path,
                OldText: old_text,
                NewText: content);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "fs/write_text_file failed, falling back to local write for {Path}", file_path);
            // The notice warns the user that the IDE may not know about this change.
            _server.EmitAgentNotice(session_id, $"(IDE fs/write_text_file failed: {ex.Message}. Wrote {Path.GetFileName(file_path)} locally — IDE may be unaware of this change.)");
            return await _fallback.ExecuteAsync(input, context, cancellation_token);
        }
    }
}
