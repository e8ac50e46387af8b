using System.Text.Json;
using System.Text.Json.Serialization;
using CyvaZa.Acp.Protocol.Json;

namespace CyvaZa.Acp.Protocol;

/// <summary>Content block discriminated by type.</summary>
[JsonConverter(typeof(ContentBlockJsonConverter))]
public abstract record ContentBlock(
    string Type
);

/// <summary>Text content block (discriminator "text").</summary>
public sealed record TextContentBlock(
    [property: JsonPropertyName("text")] string Text
) : ContentBlock("text");

/// <summary>Image content block (discriminator "image").</summary>
public sealed record ImageContentBlock(
    [property: JsonPropertyName("data")] string Data,
    [property: JsonPropertyName("mimeType")] string MimeType,
    [property: JsonPropertyName("uri")] string? Uri = null
) : ContentBlock("image");

/// <summary>Audio content block (discriminator "audio").</summary>
public sealed record AudioContentBlock(
    [property: JsonPropertyName("data")] string Data,
    [property: JsonPropertyName("mimeType")] string MimeType
) : ContentBlock("audio");

/// <summary>Resource link content block (discriminator "resource_link").</summary>
public sealed record ResourceLinkContentBlock(
    [property: JsonPropertyName("uri")] string Uri,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("description")] string? Description = null,
    [property: JsonPropertyName("mimeType")] string? MimeType = null,
    [property: JsonPropertyName("size")] long? Size = null,
    [property: JsonPropertyName("title")] string? Title = null
) : ContentBlock("resource_link");

/// <summary>Embedded resource content block (discriminator "resource").</summary>
public sealed record EmbeddedResourceContentBlock(
    [property: JsonPropertyName("resource")] EmbeddedResource Resource
) : ContentBlock("resource");
