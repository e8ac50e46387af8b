using System.Text;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Maps <see cref="ContentBlock"/>s from an ACP <c>session/prompt</c> request to
/// <see cref="ChatMessage"/>s for the conversation. Text and small textual resources
/// pass through as <see cref="TextContent"/>; images and binary resources are
/// passed through as <see cref="DataContent"/> so the provider can decide how to
/// encode them. Anything the provider can't accept is replaced with a
/// short text fallback so the model still sees that the user attached something.
/// </summary>
public static class AcpContentMapper
{
    /// <summary>
    /// Convert a list of prompt content blocks into a single <see cref="ChatMessage"/>
    /// suitable for appending to the conversation as a user turn.
    /// </summary>
    /// <param name="blocks">Parsed prompt blocks (text, image, resource, etc.).</param>
    /// <param name="model_supports_vision">Whether the active model accepts image inputs.
    /// When false, image blocks are skipped with a text fallback.</param>
    /// <exception cref="ArgumentException">Thrown when no usable content is found, so
    /// callers can return a clear error instead of sending an empty user message.</exception>
    public static ChatMessage ToChatMessage(IReadOnlyList<ContentBlock> blocks, bool model_supports_vision)
    {
        var contents = new List<AIContent>();

        foreach (var block in blocks)
        {
            switch (block)
            {
                case TextContentBlock text:
                    // Empty text blocks add nothing, so a prompt made only of empty text still
                    // ends in the ArgumentException below.
                    if (!string.IsNullOrEmpty(text.Text))
                        contents.Add(new TextContent(text.Text));
                    break;

                case ImageContentBlock image:
                    if (model_supports_vision)
                    {
                        // A malformed payload becomes a text note rather than an exception, so one
                        // bad image does not fail the whole prompt.
                        if (TryDecodeBase64(image.Data, out var bytes))
                            contents.Add(new DataContent(bytes, image.MimeType));
                        else
                            contents.Add(new TextContent("[image attached but base64 payload was malformed]"));
                    }
                    else
                    {
                        contents.Add(new TextContent("[image attached but model does not support vision]"));
                    }
                    break;

                case AudioContentBlock:
                    // No standard structured-audio input on AIContent yet; we'd need
                    // model-specific support anyway. Surface a clear fallback.
                    contents.Add(new TextContent("[audio attached — not yet routed to provider]"));
                    break;

                case EmbeddedResourceContentBlock er:
                {
                    var resource = er.Resource;
                    // A resource with neither text nor blob, or a blob with no MIME type, is
                    // dropped without any fallback note.
                    if (resource is null) break;

                    // Text variant — inline the body wrapped with a header so the model
                    // can distinguish attributes from the payload.
                    if (resource.Text is { Length: > 0 } text_body)
                    {
                        var sb = new StringBuilder();
                        sb.Append("--- ").Append(resource.Uri).AppendLine(" ---");
                        sb.Append(text_body);
                        contents.Add(new TextContent(sb.ToString()));
                        break;
                    }

                    if (resource.Blob is { Length: > 0 } blob_b64)
                    {
                        if (resource.MimeType is null) break;

                        if (model_supports_vision
                            && resource.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                            && TryDecodeBase64(blob_b64, out var resource_bytes))
                        {
                            contents.Add(new DataContent(resource_bytes, resource.MimeType));
                        }
                        else
                        {
                            // Unsupported binary — note its MIME type so the model knows
                            // why content is missing.
                            contents.Add(new TextContent($"[embedded resource: {resource.Uri} ({resource.MimeType})]"));
                        }
                    }
                    break;
                }

                case ResourceLinkContentBlock link:
                {
                    // Present a text reference so the model can decide whether to follow up.
                    var sb = new StringBuilder();
                    sb.Append("[file: ").Append(link.Uri);
                    if (!string.IsNullOrEmpty(link.Name)) sb.Append(" name=").Append(link.Name);
                    if (!string.IsNullOrEmpty(link.Description)) sb.Append(" — ").Append(link.Description);
                    // For example, a link with size 2048 renders as "[file: <uri> (2048 bytes)]".
                    if (link.Size is { } size) sb.Append(" (").Append(size).Append(" bytes)");
                    sb.Append(']');
                    contents.Add(new TextContent(sb.ToString()));
                    break;
                }
            }
        }

        // This is also thrown for an empty block list.
        if (contents.Count == 0)
            throw new ArgumentException("No usable content in prompt blocks.", nameof(blocks));

        return new ChatMessage(ChatRole.User, contents);
    }

    private static bool TryDecodeBase64(string value, out byte[] bytes)
    {
        try
        {
            bytes = Convert.FromBase64String(value);
            return true;
        }
        catch (FormatException)
        {
            bytes = [];
            return false;
        }
    }

    /// <summary>
    /// Pre-resolves <see cref="ResourceLinkContentBlock"/>s into <see cref="EmbeddedResourceContentBlock"/>s
    /// using the client's <c>fs/read_text_file</c> capability, so the model sees file bodies
    /// inline rather than as URI references it has no way to follow.
    /// </summary>
    /// <remarks>
    /// This is a controlled relaxation of the MCP "prefer references over inlining" guidance,
    /// scoped to the ACP use case where the alternative is an extra round-trip per file. Only
    /// local paths are resolved; image MIME types are left as links.
    /// </remarks>
    public static async Task<IReadOnlyList<ContentBlock>> ResolveResourceLinksAsync(
        IReadOnlyList<ContentBlock> blocks,
        IFileFetcher fetcher,
        bool ide_supports_fs_read,
        string session_id,
        long max_inline_bytes,
        CancellationToken cancellation_token,
        ILogger? logger = null)
    {
        // The original list is returned as is, not copied, when the IDE cannot read files or there
        // is nothing to resolve.
        if (!ide_supports_fs_read || blocks.Count == 0)
            return blocks;

        // All links are fetched concurrently, and the output keeps the input order because each
        // task sits at its block's index.
        var tasks = new Task<ContentBlock>[blocks.Count];
        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            tasks[i] = block is ResourceLinkContentBlock link
                ? ResolveOneAsync(link, fetcher, session_id, max_inline_bytes, cancellation_token, logger)
                : Task.FromResult(block);
        }

        // Cancellation propagates out of WhenAll; other fetch failures are caught per link, so
        // they never fail the batch.
        return await Task.WhenAll(tasks);
    }

    private static async Task<ContentBlock> ResolveOneAsync(
        ResourceLinkContentBlock link,
        IFileFetcher fetcher,
        string session_id,
        long max_inline_bytes,
        CancellationToken cancellation_token,
        ILogger? logger)
    {
        if (!TryGetLocalPath(link.Uri, out var path))
            return link;

        // The declared size lets oversized files be skipped before any fetch; it is checked again
        // after the fetch because the size may be missing or wrong.
        if (link.Size is { } size && size > max_inline_bytes)
        {
            logger?.LogDebug("Skipping resource_link {Uri} ({Size} bytes > limit {Limit})", link.Uri, size, max_inline_bytes);
            return link;
        }

        var mime = link.MimeType;
        // Image links are left alone because the read returns text, which would corrupt binary
        // data.
        if (mime is not null && mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return link;

        try
        {
            var content = await fetcher.ReadAsync(session_id, path, cancellation_token);
            if (content is null) return link;

            // The limit is compared with the string length, which counts UTF-16 chars rather than
            // bytes, so a multibyte body can exceed max_inline_bytes in real bytes.
            if (content.Length > max_inline_bytes)
            {
                logger?.LogDebug("resource_link {Uri} fetched but body ({Bytes} bytes) exceeds limit {Limit}",
                    link.Uri, content.Length, max_inline_bytes);
                return link;
            }

            return new EmbeddedResourceContentBlock(new EmbeddedResource(
                Uri: link.Uri,
                MimeType: link.MimeType ?? "text/plain",
                Text: content,
                Blob: null));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the general catch below does not turn it into a
            // kept link.
            throw;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "fs/read_text_file failed for resource_link {Uri} — keeping as link", link.Uri);
            return link;
        }
    }

    /// <summary>
    /// Extracts a local filesystem path from a <c>file://</c> URI or a bare absolute path.
    /// Returns <see langword="false"/> for non-local URI schemes (https://, github-issue://,
    /// custom resource schemes).
    /// </summary>
    private static bool TryGetLocalPath(string uri, out string path)
    {
        if (uri.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var parsed = new Uri(uri);
                path = parsed.LocalPath;
                return path.Length > 0;
            }
            catch (UriFormatException)
            {
                path = string.Empty;
                return false;
            }
        }

        // Tolerate bare absolute paths — some IDE clients send these as resource_link uris.
        if (uri.Length > 0 && (uri[0] == '/' || (uri.Length > 2 && uri[1] == ':')))
        {
            path = uri;
            return true;
        }

        path = string.Empty;
        return false;
    }
}
