using System.Text.Json;
using CyvaZa.Acp.Client;
using CyvaZa.Acp.Protocol;
using CyvaZa.Acp.Server;
using CyvaZa.Core.Tools;
using Microsoft.Extensions.Logging;

namespace CyvaZa.Acp.Tools;

/// <summary>
/// Decorator over <see cref="FileReadTool"/> that routes file reads through
/// ACP's <c>fs/read_text_file</c> when the session's <c>SessionId</c> is
/// available — i.e. when running under <see cref="AcpServer"/>. The model
/// sees the same <c>Read</c> tool descriptor either way; the routing is
/// invisible to the LLM.
///
/// IMPORTANT: ACP rejects <c>line</c>/<c>limit</c> as 0 — they're 1-based and
/// only passed when present. We map an empty <c>offset</c> to no <c>line</c>
/// parameter, and a non-positive <c>limit</c> to no <c>limit</c> parameter.
///
/// This tool intentionally catches IDE-side failures and falls back to the
/// local <see cref="FileReadTool"/> path — better a slightly-stale read than
/// an aborted turn. The fallback emits a one-line agent_message_chunk
/// notice via <see cref="AcpServer.EmitAgentNotice"/> so the user knows the
/// IDE round-trip didn't happen.
/// </summary>
public sealed class IdeReadTool : ITool
{
    private readonly ITool _fallback;
    private readonly AcpServer _server;
    private readonly ILogger<IdeReadTool>? _logger;

    public IdeReadTool(ITool fallback, AcpServer server, ILogger<IdeReadTool>? logger = null)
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

        // Without a path the tool errors anyway — defer to the local one so
        // its validation messages stay consistent.
        if (string.IsNullOrWhiteSpace(file_path))
        {
            return await _fallback.ExecuteAsync(input, context, cancellation_token);
        }

        // Resolve relative paths against the working directory so the IDE
        // sees an absolute path.
        if (!Path.IsPathRooted(file_path))
        {
            file_path = Path.Combine(context.WorkingDirectory, file_path);
        }
        file_path = Path.GetFullPath(file_path);

        string? session_id = (context as ISessionAware)?.SessionId;

        // Headless harness has no IDE — skip the round-trip.
        if (session_id is null)
        {
            return await _fallback.ExecuteAsync(input, context, cancellation_token);
        }

        // A negative offset is clamped to 0. Offset is the 0-based count of lines to skip, so
        // offset 10 becomes ideLine 11.
        int offset = input.TryGetProperty("offset", out JsonElement offsetEl) && offsetEl.TryGetInt32(out int o) ? Math.Max(0, o) : 0;
        // The default cap is 2000 lines, and a non-integer value also gets the default.
        int limit = input.TryGetProperty("limit", out JsonElement limitEl) && limitEl.TryGetInt32(out int l) ? l : ToolConstants.DefaultLineLimit;

        // ACP enforces 1-based, so we only emit when > 0.
        int? ideLine = offset > 0 ? offset + 1 : null;
        int? ideLimit = limit > 0 ? limit : null;

        try
        {
            // Only this call sees the resolved absolute path. Every fallback below gets the
            // original input and resolves the path itself.
            FsReadTextFileResult ide = await _server.ReadTextFileAsync(session_id, file_path, ideLine, ideLimit, cancellation_token);

            // Lines prefixed with their 1-based line number + a tab. The IDE
            // returns the raw content slice; we add the numbering client-side
            // so the model sees the same shape regardless of which path
            // served the read.
            return FormatLines(ide.Content, offset, limit);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "fs/read_text_file failed, falling back to local read for {Path}", file_path);
            // Only the file name goes into the notice the user sees, while the full path goes to
            // the log.
            _server.EmitAgentNotice(session_id, $"(IDE fs/read_text_file failed: {ex.Message}. Falling back to local read for {Path.GetFileName(file_path)}.)");
            return await _fallback.ExecuteAsync(input, context, cancellation_token);
        }
    }

    private static ToolResult FormatLines(string content, int offset, int limit)
    {
        // Split into lines and cap at the requested limit.
        string[] lines = content.Split('\n');
        // Splitting on '\n' keeps any '\r', and a trailing newline gives a final empty element
        // that is numbered too. With limit 3 on five lines, elements 0 to 2 are kept; a non-positive
        // limit, sent to the IDE as no limit, keeps them all.
        if (limit > 0 && lines.Length > limit)
        {
            string[] sliceLimited = new string[limit];
            Array.Copy(lines, 0, sliceLimited, 0, limit);
            lines = sliceLimited;
        }

        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < lines.Length; i++)
        {
            // Numbers continue from the offset: offset 10 with i 0 prints 11, which matches the
            // line sent to the IDE.
            sb.Append(offset + i + 1).Append('\t').AppendLine(lines[i]);
        }
        return new ToolResult(sb.ToString());
    }
}
