using System.Text;
using System.Text.Json;

namespace CyvaZa.Core.Tools.BuiltIn;

/// <summary>
/// Searches the web through a SearXNG-compatible service (<c>GET {endpoint}/search?q=…&amp;format=json</c>)
/// and returns title, address and snippet of each result. The service address follows the
/// providers' pattern: a local default, overridden by the SEARXNG_ENDPOINT environment variable.
/// </summary>
public sealed class WebSearchTool : ITool
{
    /// <summary>
    /// This caps how many results are formatted, whatever number the service returns.
    /// </summary>
    private const int MaxResults = 10;
    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        var query = input.TryGetProperty("query", out var q) ? q.GetString() : null;
        if (string.IsNullOrWhiteSpace(query))
            return new ToolResult("query is required", IsError: true, IsRecoverable: true);

        // The environment variable, when set, replaces the local default.
        var endpoint = Environment.GetEnvironmentVariable("SEARXNG_ENDPOINT") ?? "http://localhost:8888";
        var url = $"{endpoint.TrimEnd('/')}/search?q={Uri.EscapeDataString(query)}&format=json";
        try
        {
            using var response = await s_http.GetAsync(url, cancellation_token);
            // The status is checked before parsing, so an error page is never handed to the JSON
            // parser.
            if (!response.IsSuccessStatusCode)
                return new ToolResult($"Search service at {endpoint} answered HTTP {(int)response.StatusCode}", IsError: true, IsRecoverable: true);
            using var body = await response.Content.ReadAsStreamAsync(cancellation_token);
            using var json = await JsonDocument.ParseAsync(body, cancellationToken: cancellation_token);

            var sb = new StringBuilder();
            int count = 0;
            // A missing "results" property or a non-array value leaves the count at 0, which gives
            // the "No results" answer.
            if (json.RootElement.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
            {
                foreach (var result in results.EnumerateArray().Take(MaxResults))
                {
                    // The count doubles as the 1-based number shown before each title.
                    count++;
                    sb.AppendLine($"{count}. {ReadString(result, "title")}");
                    sb.AppendLine($"   {ReadString(result, "url")}");
                    var snippet = ReadString(result, "content");
                    // A missing or empty snippet leaves out its line instead of printing an
                    // indented blank.
                    if (snippet.Length > 0)
                        sb.AppendLine($"   {snippet}");
                }
            }
            return new ToolResult(count == 0 ? $"No results for: {query}" : sb.ToString().TrimEnd());
        }
        catch (OperationCanceledException) when (!cancellation_token.IsCancellationRequested)
        {
            // Only the client's timeout lands here. Cancellation by the caller propagates.
            return new ToolResult($"Search service at {endpoint} timed out", IsError: true, IsRecoverable: true);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            // Unparseable JSON also lands here, and the message points at the variable that
            // selects the service.
            return new ToolResult($"Search failed ({endpoint}): {ex.Message}. Set SEARXNG_ENDPOINT to a SearXNG-compatible service.", IsError: true, IsRecoverable: true);
        }
    }

    /// <summary>
    /// A missing or non-string field reads as "" so the output never shows null.
    /// </summary>
    private static string ReadString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";

    private static readonly JsonElement Schema = JsonDocument.Parse("""
        {
            "type": "object",
            "properties": {
                "query": { "type": "string", "description": "The search query" }
            },
            "required": ["query"]
        }
        """).RootElement.Clone();

    public ToolDescriptor Descriptor { get; } = new(
        Name: "WebSearch",
        Description: "Searches the web and returns the top results with title, URL and snippet.",
        InputSchema: Schema,
        IsMutating: false,
        RequiresPermission: true,
        ToolCategory.BuiltIn);
}
