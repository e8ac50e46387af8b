using System.Text.Json;
using CyvaZa.Acp.Client;
using CyvaZa.Core.Tools;
using Microsoft.Extensions.Logging;
using CyvaZa.Acp.Server;

namespace CyvaZa.Acp.Tools;

/// <summary>
/// Mirrors on-disk writes of the wrapped tool back to the IDE's in-memory
/// buffer via the ACP <c>fs/write_text_file</c> request, so the IDE does not
/// keep showing the pre-edit content.
///
/// After the inner call succeeds, the post-edit text reported on
/// <c>ToolResult.NewText</c> is pushed to the client.
///
/// When the result is an error, has no <see cref="ToolResult.FilePath"/> or
/// <see cref="ToolResult.NewText"/>, or the context carries no session id, the
/// inner result is passed through unchanged.
///
/// Failure handling: cancellation propagates; any other failure from the
/// client is logged, reported to the session as an agent notice and swallowed —
/// the local edit already succeeded so the agent loop keeps moving.
/// </summary>
public sealed class IdeEditTool : ITool
{
    private readonly ITool _inner;
    private readonly AcpServer _server;

    public IdeEditTool(ITool inner, AcpServer server, ILogger<IdeEditTool>? logger = null)
    {
        _inner = inner;
        _server = server;
        _logger = logger;
    }

    public ToolDescriptor Descriptor => _inner.Descriptor;

    private readonly ILogger<IdeEditTool>? _logger;

    public async Task<ToolResult> ExecuteAsync(
        JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        // The inner tool always runs first. The editor is only told about the change after the
        // write on disk has finished.
        var result = await _inner.ExecuteAsync(input, context, cancellation_token);

        // Don't try to sync errors or results without a known path or new text.
        if (result.IsError || result.FilePath is null || result.NewText is null)
            return result;

        // No SessionId on the context → no way to address the IDE.
        if (context is not ISessionAware aware || aware.SessionId is null)
            return result;

        // The whole text is pushed to the editor buffer, not a diff, using the text the inner tool
        // reported.
        try
        {
            await _server.WriteTextFileAsync(
                aware.SessionId,
                result.FilePath,
                result.NewText,
                cancellation_token);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that a cancelled turn stops here instead of being reported as a sync
            // failure.
            throw;
        }
        catch (Exception exc)
        {
            // Other failures are swallowed and the successful local result is returned, because
            // the file on disk already holds the edit.
            _logger?.LogWarning(exc,
                "fs/write_text_file sync failed after local {Tool} on {Path} — IDE buffer may be stale",
                _inner.Descriptor.Name, result.FilePath);
            // Surface a one-line agent notice so the user sees the
            // stale-buffer condition directly in the IDE.
            _server.EmitAgentNotice(
                aware.SessionId,
                $"(IDE fs/write_text_file sync failed after {_inner.Descriptor.Name}: {exc.Message}. " +
                $"IDE may not reflect the edit to {Path.GetFileName(result.FilePath)} until next read.)");
        }

        // The inner result is returned unchanged whether or not the editor sync succeeded.
        return result;
    }
}
