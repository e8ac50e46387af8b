using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyvaZa.Core.Tools.BuiltIn;

/// <summary>
/// Fetches a URL over HTTP(S) and returns the body as text; HTML is reduced to its readable text so
/// the model is not fed markup. Output is cut at ToolConstants.MaxOutputBytes like Bash's.
/// </summary>
public sealed class WebFetchTool : ITool
{
    /// <summary>
    /// One client is shared by every call. When its 30-second timeout fires, the call ends with an
    /// OperationCanceledException while the caller's token is still uncancelled.
    /// </summary>
    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        var url = input.TryGetProperty("url", out var u) ? u.GetString() : null;
        if (string.IsNullOrWhiteSpace(url))
            return new ToolResult("url is required", IsError: true, IsRecoverable: true);
        // Relative addresses and schemes other than http and https are refused before any request
        // is sent.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return new ToolResult($"url must be an absolute http or https address: {url}", IsError: true, IsRecoverable: true);

        try
        {
            using var response = await s_http.GetAsync(uri, cancellation_token);
            // The body is read before the status is checked, so an error page's text goes into the
            // error result.
            var body = await response.Content.ReadAsStringAsync(cancellation_token);
            var media_type = response.Content.Headers.ContentType?.MediaType ?? "";
            // A body starting with '<' is treated as HTML even when the content type says
            // otherwise or is missing.
            var text = media_type.Contains("html", StringComparison.OrdinalIgnoreCase) || body.TrimStart().StartsWith('<')
                ? HtmlToText(body)
                : body;
            // The limit is compared against the character count of the text after HTML reduction.
            // The KB label divides by 1000.
            var was_truncated = text.Length > ToolConstants.MaxOutputBytes;
            if (was_truncated)
                text = text[..ToolConstants.MaxOutputBytes] + $"\n[Output truncated to {ToolConstants.MaxOutputBytes / 1000}KB]";
            if (!response.IsSuccessStatusCode)
                return new ToolResult($"HTTP {(int)response.StatusCode} {response.ReasonPhrase} from {uri}\n{text}", IsError: true, WasTruncated: was_truncated, IsRecoverable: true);
            return new ToolResult(text, WasTruncated: was_truncated);
        }
        catch (OperationCanceledException) when (!cancellation_token.IsCancellationRequested)
        {
            // Only a timeout ends up here. A cancellation requested by the caller fails the filter
            // and propagates.
            return new ToolResult($"Fetching {uri} timed out", IsError: true, IsRecoverable: true);
        }
        catch (HttpRequestException ex)
        {
            return new ToolResult($"Error fetching {uri}: {ex.Message}", IsError: true, IsRecoverable: true);
        }
    }

    /// <summary>
    /// Drops scripts, styles and tags, turns block ends into line breaks and folds blank runs.
    /// </summary>
    internal static string HtmlToText(string html)
    {
        // Script, style, noscript and head blocks go first, content included, or their text would
        // survive the generic tag strip. The \1 makes the closing tag match the opening one.
        var text = Regex.Replace(html, @"<(script|style|noscript|head)\b[^>]*>.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        // Block ends become line breaks before the other tags are stripped, otherwise neighbouring
        // blocks would run together on one line.
        text = Regex.Replace(text, @"<(br|/p|/div|/li|/h[1-6]|/tr|/pre|/section|/article)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<[^>]+>", "");
        // Entities are decoded only after tags are stripped, so an encoded "&lt;b&gt;" stays
        // visible as text instead of being removed as a tag.
        text = WebUtility.HtmlDecode(text);
        text = Regex.Replace(text, @"[ \t]+", " ");
        // Runs with two or more line breaks fold to one blank line, for example "a\n \n\n b"
        // becomes "a\n\nb". A single break is kept.
        text = Regex.Replace(text, @"\s*\n\s*(\n\s*)+", "\n\n");
        return text.Trim();
    }

    private static readonly JsonElement Schema = JsonDocument.Parse("""
        {
            "type": "object",
            "properties": {
                "url": { "type": "string", "description": "The http or https URL to fetch" }
            },
            "required": ["url"]
        }
        """).RootElement.Clone();

    public ToolDescriptor Descriptor { get; } = new(
        Name: "WebFetch",
        Description: "Fetches a web page or other URL and returns its content as text (HTML reduced to readable text).",
        InputSchema: Schema,
        IsMutating: false,
        RequiresPermission: true,
        ToolCategory.BuiltIn);
}
