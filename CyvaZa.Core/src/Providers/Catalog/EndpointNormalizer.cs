namespace CyvaZa.Core.Providers.Catalog;

/// <summary>
/// Turns a configured provider endpoint into its model-list address. Users write endpoints with or
/// without the version segment and trailing slash, the way the chat clients accept them.
/// </summary>
public static class EndpointNormalizer
{
    /// <summary>
    /// "https://host/v1/" and "https://host/v1" become "https://host/v1/models"; "https://host"
    /// becomes "https://host/v1/models"; an address already ending in /models is kept.
    /// </summary>
    public static string AppendModelsPath(string endpoint)
    {
        var trimmed = endpoint.Trim().TrimEnd('/');
        if (trimmed.EndsWith("/models", StringComparison.OrdinalIgnoreCase))
            return trimmed;
        var last_segment = trimmed[(trimmed.LastIndexOf('/') + 1)..];
        bool has_version = last_segment.Length > 1 && last_segment[0] is 'v' or 'V' && last_segment[1..].All(char.IsDigit);
        return has_version ? trimmed + "/models" : trimmed + "/v1/models";
    }
}
