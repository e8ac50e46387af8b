/*
 * Builds chat clients for model ids such as "openai/gpt-4o". ModelResolver.Parse splits the id,
 * using the default provider when there is no prefix. The provider's config is looked up, or
 * synthesized when absent, and its EffectiveType picks one private builder. Each builder takes a
 * key and endpoint from config, environment variables or a built-in default, and throws
 * InvalidOperationException when a required value is missing. Create wraps the result in retry,
 * cost-tracking and logging layers and records disposable results in a shared list, which Dispose
 * and DisposeClient later release.
 */
using CyvaZa.Core.Providers.Middleware;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using System.ClientModel;
using Anthropic;
using Anthropic.Core;
using Anthropic.Foundry;
using OllamaSharp;
using OpenAI;
using Azure.AI.OpenAI;

namespace CyvaZa.Core.Providers;

/// <summary>
/// Factory for creating IChatClient instances based on provider configuration.
/// </summary>
public sealed class ChatClientFactory : IChatClientFactory, IDisposable
{
    /// <summary>
    /// Keyed by the provider part of a model id; a missing key is not an error, because Create
    /// falls back to a bare config.
    /// </summary>
    private Dictionary<string, ProviderConfig> _providers;
    private string _default_provider;
    private ILoggerFactory _logger_factory;
    /// <summary>
    /// Holds the disposable decorated clients returned by Create; Create and DisposeClient lock on
    /// the list itself while changing it.
    /// </summary>
    private readonly List<IDisposable> _created_clients = [];

    public ChatClientFactory(
        Dictionary<string, ProviderConfig> providers,
        string default_provider,
        ILoggerFactory logger_factory)
    {
        _providers = providers;
        _default_provider = default_provider;
        _logger_factory = logger_factory;
    }

    public IChatClient Create(string model_id)
    {
        // Example: "openai/gpt-4o" gives ("openai", "gpt-4o") and "claude-x" gives
        // (_default_provider, "claude-x"); "/x" has its slash at index 0, so it also goes to the
        // default provider with the whole id as the model.
        var (provider_name, model) = ModelResolver.Parse(model_id, _default_provider);

        // A provider name with no entry gets a config carrying only its name; the switch below
        // then accepts it only if that config's EffectiveType matches a known type, otherwise it
        // throws.
        if (!_providers.TryGetValue(provider_name, out var config))
        {
            // Unknown provider - use default config for unknown providers
            config = new ProviderConfig { Name = provider_name };
        }

        var provider_type = config.EffectiveType;

        // Types are matched as exact, case-sensitive strings; "lm-studio" and "local" share one
        // builder.
        IChatClient inner_client = provider_type switch
        {
            "anthropic" => CreateAnthropicClient(config, model),
            "openai" => CreateOpenAiClient(config, model),
            "azure-openai" => CreateAzureOpenAiClient(config, model),
            "ollama" => CreateOllamaClient(config, model),
            "opencode-go" => CreateOpenCodeGoClient(config, model),
            "lr-ai-gateway" => CreateLrAiGatewayClient(config, model),
            "lm-studio" or "local" => CreateLocalClient(config, model),
            _ => throw new InvalidOperationException($"Unknown provider type: {provider_type}. Supported: anthropic, openai, azure-openai, ollama, opencode-go, lr-ai-gateway, lm-studio, local")
        };

        // Decorate the inner client with retry, cost tracking and logging.
        var decorated = new ChatClientBuilder(inner_client)
            .Use(inner => new RetryChatClient(inner, 3))
            .Use(inner => new CostTrackingChatClient(inner, provider_type))
            .UseLogging(_logger_factory)
            .Build();

        // A result that is not IDisposable is returned untracked, so neither Dispose nor
        // DisposeClient will release it.
        if (decorated is IDisposable disposable)
        {
            lock (_created_clients) _created_clients.Add(disposable);
        }

        return decorated;
    }

    /// <summary>
    /// Disposes every tracked client, then empties the list, so a second call finds nothing to
    /// dispose.
    /// </summary>
    public void Dispose()
    {
        foreach (var client in _created_clients)
        {
            client.Dispose();
        }
        _created_clients.Clear();
    }

    public void DisposeClient(IChatClient client)
    {
        if (client is IDisposable disposable)
        {
            bool owned;
            // Remove succeeds only for a client this factory still tracks, so passing the same
            // client twice disposes it once, and a client not made by Create is left alone.
            lock (_created_clients) owned = _created_clients.Remove(disposable);
            if (owned)
            {
                disposable.Dispose();
            }
        }
    }

    private static IChatClient CreateAnthropicClient(ProviderConfig config, string model)
    {
        // Check for Foundry endpoint
        var foundry_resource =
            config.FoundryResource
            ?? Environment.GetEnvironmentVariable("ANTHROPIC_FOUNDRY_RESOURCE");

        // Any Foundry resource name, from config or the environment, sends the request to the
        // Foundry path instead of the standard Anthropic key.
        if (foundry_resource != null)
        {
            var foundry_api_key = ProviderCredentialResolver.ResolveFoundry(config, "ANTHROPIC_FOUNDRY_API_KEY");
            if (string.IsNullOrEmpty(foundry_api_key))
            {
                throw new InvalidOperationException("Anthropic Foundry API key not found. Set ANTHROPIC_FOUNDRY_API_KEY or configure FoundryApiKey in config.json.");
            }
            var foundry_client = new AnthropicFoundryClient(new AnthropicFoundryApiKeyCredentials(foundry_api_key, foundry_resource));
            // Explicitly set default model on the IChatClient.
            return foundry_client.AsIChatClient(model);
        }

        // Standard Anthropic API.
        // Priority: config.json > $(cmd:...) > ANTHROPIC_API_KEY env var.
        // Anthropic SDK's default constructor reads ANTHROPIC_API_KEY itself.
        var api_key = ProviderCredentialResolver.Resolve(config, "ANTHROPIC_API_KEY");
        // Only a null key uses the parameterless constructor; an empty string is passed to
        // ClientOptions as is, whereas most other builders reject empty keys.
        var anthropic_client = api_key != null
            ? new AnthropicClient(new ClientOptions { ApiKey = api_key })
            : new AnthropicClient();
        return anthropic_client.AsIChatClient(model);
    }

    private static IChatClient CreateOpenAiClient(ProviderConfig config, string model)
    {
        // Priority: config.json > $(cmd:...) > OPENAI_API_KEY env var.
        var api_key = ProviderCredentialResolver.Resolve(config, "OPENAI_API_KEY");

        if (string.IsNullOrEmpty(api_key))
        {
            throw new InvalidOperationException("OpenAI API key not found. Set OPENAI_API_KEY or configure in config.json.");
        }

        var client = new OpenAIClient(api_key);
        return client.GetChatClient(model).AsIChatClient();
    }

    private static IChatClient CreateAzureOpenAiClient(ProviderConfig config, string model)
    {
        // Priority: config.json > $(cmd:...) > AZURE_OPENAI_API_KEY env var.
        var api_key = ProviderCredentialResolver.Resolve(config, "AZURE_OPENAI_API_KEY");
        // The endpoint is checked before the key, so when both are missing the endpoint error is
        // reported.
        var endpoint =
            config.Endpoint
            ?? Environment.GetEnvironmentVariable("AZURE_OPENAI_ENDPOINT");

        if (string.IsNullOrEmpty(endpoint))
        {
            throw new InvalidOperationException("Azure OpenAI endpoint not configured. Set AZURE_OPENAI_ENDPOINT or configure in config.json.");
        }

        if (string.IsNullOrEmpty(api_key))
        {
            throw new InvalidOperationException("Azure OpenAI API key not found. Set AZURE_OPENAI_API_KEY or configure in config.json.");
        }

        // A malformed endpoint string makes the Uri constructor throw before any client exists.
        var azure_client = new AzureOpenAIClient(new Uri(endpoint), new ApiKeyCredential(api_key));
        return azure_client.GetChatClient(model).AsIChatClient();
    }

    private static IChatClient CreateOllamaClient(ProviderConfig config, string model)
    {
        // Ollama needs no key; the endpoint falls back from config to OLLAMA_ENDPOINT to the local
        // default port.
        var endpoint =
            config.Endpoint
            ?? Environment.GetEnvironmentVariable("OLLAMA_ENDPOINT")
            ?? "http://localhost:11434";

        // OllamaApiClient is returned directly as the IChatClient, with the model as its default.
        return new OllamaApiClient(new Uri(endpoint), model);
    }

    private static IChatClient CreateLocalClient(ProviderConfig config, string model)
    {
        // Resolution order: config, then LOCAL_ENDPOINT, then the built-in localhost address.
        var endpoint =
            config.Endpoint
            ?? Environment.GetEnvironmentVariable("LOCAL_ENDPOINT")
            ?? "http://localhost:1234/v1";

        // Local servers (LM Studio, etc.) don't need an API key by default
        var client = new OpenAIClient(
            new ApiKeyCredential("not-needed"),
            new OpenAIClientOptions { Endpoint = new Uri(endpoint) });
        return client.GetChatClient(model).AsIChatClient();
    }

    private static IChatClient CreateOpenCodeGoClient(ProviderConfig config, string model)
    {
        // OpenCode Go uses OpenAI-compatible API.
        // Priority: config.json > $(cmd:...) > OPENCODE_API_KEY env var.
        var api_key = ProviderCredentialResolver.Resolve(config, "OPENCODE_API_KEY");

        if (string.IsNullOrEmpty(api_key))
        {
            throw new InvalidOperationException("OpenCode Go API key not found. Set OPENCODE_API_KEY or configure in config.json.");
        }

        // Unlike the other builders, this endpoint reads no environment variable: only config or
        // the built-in address.
        var endpoint = config.Endpoint ?? "https://opencode.ai/zen/go/v1/";

        var client = new OpenAIClient(new ApiKeyCredential(api_key), new OpenAIClientOptions { Endpoint = new Uri(endpoint) });
        return client.GetChatClient(model).AsIChatClient();
    }

    private static IChatClient CreateLrAiGatewayClient(ProviderConfig config, string model)
    {
        // lr-ai-gateway is an OpenAI-compatible gateway that serves an
        // OpenAI-shaped chat completions API.
        //
        // Priority: config.json > $(cmd:...) > LR_AI_GATEWAY_API_KEY env var.
        var api_key = ProviderCredentialResolver.Resolve(config, "LR_AI_GATEWAY_API_KEY");
        if (string.IsNullOrEmpty(api_key))
        {
            throw new InvalidOperationException("lr-ai-gateway API key not found. Set LR_AI_GATEWAY_API_KEY or configure in config.json.");
        }

        var endpoint =
            config.Endpoint
            ?? Environment.GetEnvironmentVariable("LR_AI_GATEWAY_ENDPOINT");

        // The gateway has no built-in address, so both the key and the endpoint must be supplied.
        if (string.IsNullOrEmpty(endpoint))
        {
            throw new InvalidOperationException(
                "lr-ai-gateway endpoint not configured. Set LR_AI_GATEWAY_ENDPOINT or configure Endpoint in config.json.");
        }

        var client = new OpenAIClient(new ApiKeyCredential(api_key), new OpenAIClientOptions { Endpoint = new Uri(endpoint) });
        return client.GetChatClient(model).AsIChatClient();
    }
}
