using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// The body of a "resource" content block: text contents carry Text, blob contents carry base64
/// Blob. One record holds both so readers can test which is set.
/// </summary>
public sealed record EmbeddedResource(
    [property: JsonPropertyName("uri")] string Uri,
    [property: JsonPropertyName("mimeType")] string? MimeType = null,
    [property: JsonPropertyName("text")] string? Text = null,
    [property: JsonPropertyName("blob")] string? Blob = null);
