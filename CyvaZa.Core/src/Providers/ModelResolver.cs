namespace CyvaZa.Core.Providers;

/// <summary>
/// Parses model IDs in "provider/model" format.
/// </summary>
public static class ModelResolver
{
    /// <summary>
    /// Parse a model ID into provider name and actual model ID.
    /// If no prefix, uses the default provider.
    /// </summary>
    public static (string provider, string model) Parse(string model_id, string default_provider = "anthropic")
    {
        var slash_index = model_id.IndexOf('/');

        // A slash at index 0 or none at all means no prefix; "/gpt-4o" then keeps the slash and
        // goes to the default provider.
        if (slash_index > 0)
        {
            var provider = model_id[..slash_index];
            // Everything after the first slash is the model, so "ollama/library/llama3" gives
            // provider "ollama" and model "library/llama3".
            var model = model_id[(slash_index + 1)..];
            return (provider, model);
        }

        // No prefix - use default provider
        return (default_provider, model_id);
    }
}
