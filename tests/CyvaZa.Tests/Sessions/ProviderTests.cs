/*
 * Checks how provider configs become model fetchers, a model catalog and chat clients, and how the
 * retry wrapper handles failures. RecordingHandler stands in for the network under an HttpClient.
 * Each test gives it a function from request to JSON body and later inspects the requests it kept.
 * The fetcher test shares one handler across all its cases and reads only the latest request after
 * each fetch, so the cases must run one after another. FlakyClient plays the model behind
 * RetryChatClient and counts calls, so the retry tests can tell how many attempts were made.
 */
using System.Net;
using System.Text;
using CyvaZa.Core.Providers;
using CyvaZa.Core.Providers.Catalog;
using CyvaZa.Core.Providers.Middleware;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyvaZa.Tests.Sessions;

/// <summary>Answers each request from a function of it and keeps the requests it saw.</summary>
internal sealed class RecordingHandler(Func<HttpRequestMessage, string> body) : HttpMessageHandler
{
    /// <summary>
    /// Grows with every send and nothing here clears it, so callers that share a handler read the
    /// last entry for the request they just made.
    /// </summary>
    public readonly List<HttpRequestMessage> Requests = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The request is stored before the body function runs, so it is kept even if that function
        // throws.
        Requests.Add(request);
        // Every reply is a 200 with a JSON content type, even a body that is not JSON, so a
        // failing fetch in these tests comes from reading the body, not from the status.
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body(request), Encoding.UTF8, "application/json") });
    }
}

public class ProviderTests
{
    [Fact]
    public async Task Each_fetcher_lists_its_providers_models()
    {
        // Chooses the body by path. The /api/tags path gets a list with one name. Every other path
        // gets a data list of two ids, where only m1 carries context and output limits.
        var handler = new RecordingHandler(request => request.RequestUri!.AbsolutePath == "/api/tags"
            ? """{"models":[{"name":"llama3:8b"}]}"""
            : """{"object":"list","data":[{"id":"m1","context_length":32768,"max_output_tokens":4096},{"id":"m2"}]}""");
        using var http = new HttpClient(handler);
        (string Key, ProviderConfig Config, string Url, string Header)[] cases =
        [
            ("anthropic", new() { Name = "anthropic", ApiKey = "ka", Endpoint = "http://h" }, "http://h/v1/models?limit=1000", "x-api-key"),
            ("openai", new() { Name = "openai", ApiKey = "ko", Endpoint = "http://h/v1/" }, "http://h/v1/models", "Authorization"),
            ("azure", new() { Name = "azure", Type = "azure-openai", ApiKey = "kz", Endpoint = "http://h/" }, "http://h/openai/models?api-version=2024-10-21", "api-key"),
            ("ollama", new() { Name = "ollama", Endpoint = "http://h" }, "http://h/api/tags", ""),
            ("opencode-go", new() { Name = "opencode-go", ApiKey = "kc", Endpoint = "http://h/zen/go" }, "http://h/zen/go/v1/models", "Authorization"),
            ("gw", new() { Name = "gw", Type = "lr-ai-gateway", ApiKey = "kg", Endpoint = "http://h/v2" }, "http://h/v2/models", "Authorization"),
            ("local", new() { Name = "local", Endpoint = "http://127.0.0.1:8031/v1" }, "http://127.0.0.1:8031/v1/models", ""),
        ];

        foreach (var (key, config, url, header) in cases)
        {
            // The key is passed apart from the config. The ! means each key here is expected to
            // have a fetcher, so a null would surface as a NullReferenceException on the next
            // line.
            var fetcher = ProviderModelFetcherFactory.Create(key, config, http)!;
            var models = await fetcher.FetchModelsAsync(config, default);

            // Index ^1 picks this case's request, because the shared handler still holds the
            // requests from every earlier case.
            var request = handler.Requests[^1];
            Assert.Equal(url, request.RequestUri!.ToString());
            // The message names the case key and the header, so a failure shows which provider
            // sent no key header.
            if (header.Length > 0) Assert.True(request.Headers.Contains(header), $"{key}: {header}");
            // The tags body has one name and no limits, so this case checks only the prefixed id
            // and skips the limit checks below.
            if (key == "ollama")
            {
                Assert.Equal($"ollama/llama3:8b", Assert.Single(models!).Id);
                continue;
            }
            // Ids come back as the config key, a slash and the upstream id, in body order. For the
            // "gw" case this is "gw/m1", the key rather than the type name.
            Assert.Equal([$"{key}/m1", $"{key}/m2"], models!.Select(m => m.Id));
            // Only the first entry carries limits: 32768 becomes the context window and 4096 the
            // output limit.
            Assert.Equal((32768, 4096), (models![0].ContextWindowTokens, models[0].MaxOutputTokens));
        }
    }

    [Fact]
    public async Task Catalog_goes_on_without_a_provider_whose_fetcher_fails()
    {
        // The second entry has a type, so the factory builds a fetcher for it too. Its host x
        // answers with text that cannot be parsed.
        var providers = new Dictionary<string, ProviderConfig>
        {
            ["local"] = new() { Name = "local", Endpoint = "http://h/v1" },
            ["broken"] = new() { Name = "broken", Type = "lm-studio", Endpoint = "http://x/v1" },
        };
        // Routes by host: x gets "not json", and any other host gets one stub model.
        var handler = new RecordingHandler(request => request.RequestUri!.Host == "x" ? "not json" : """{"data":[{"id":"stub-model"}]}""");
        using var http = new HttpClient(handler);
        var catalog = new ProviderModelCatalog(
            providers.Select(p => ProviderModelFetcherFactory.Create(p.Key, p.Value, http)!).ToList(), providers,
            NullLogger<ProviderModelCatalog>.Instance);

        // The listing is expected to succeed with only the working provider's model, rather than
        // throwing because the other fetcher failed.
        Assert.Equal(["local/stub-model"], (await catalog.ListModelsAsync(default)).Select(m => m.Id));
    }

    [Fact]
    public async Task Catalog_lists_again_after_a_cancelled_listing()
    {
        var providers = new Dictionary<string, ProviderConfig> { ["local"] = new() { Name = "local", Endpoint = "http://h/v1" } };
        using var http = new HttpClient(new RecordingHandler(_ => """{"data":[{"id":"stub-model"}]}"""));
        var catalog = new ProviderModelCatalog([ProviderModelFetcherFactory.Create("local", providers["local"], http)!], providers,
            NullLogger<ProviderModelCatalog>.Instance);

        // A token that is already cancelled makes the first listing throw. The second call with no
        // token must still return the model, so a cancelled listing must not spoil later ones.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => catalog.ListModelsAsync(new CancellationToken(true)));
        Assert.Equal(["local/stub-model"], (await catalog.ListModelsAsync(default)).Select(m => m.Id));
    }

    [Fact]
    public void Factory_builds_each_provider_type_and_refuses_a_missing_key_or_endpoint()
    {
        // The first nine entries are valid, one per provider type, and the loop below takes nine
        // keys in the order they were added. Each later entry lacks a key or an endpoint, or has a
        // type in the wrong case. Missing keys come from pointing an env-var field at a variable
        // the test expects to be unset.
        var providers = new Dictionary<string, ProviderConfig>
        {
            ["anthropic"] = new() { Name = "anthropic", ApiKey = "k" },
            ["foundry"] = new() { Name = "foundry", Type = "anthropic", FoundryResource = "res", FoundryApiKey = "k" },
            ["openai"] = new() { Name = "openai", ApiKey = "k" },
            ["azure-openai"] = new() { Name = "azure-openai", ApiKey = "k", Endpoint = "https://a.example" },
            ["ollama"] = new() { Name = "ollama" },
            ["opencode-go"] = new() { Name = "opencode-go", ApiKey = "k" },
            ["lr-ai-gateway"] = new() { Name = "lr-ai-gateway", ApiKey = "k", Endpoint = "https://g.example/v1" },
            ["lm-studio"] = new() { Name = "lm-studio" },
            ["local"] = new() { Name = "local", Endpoint = "http://127.0.0.1:8031/v1" },
            ["no-foundry-key"] = new() { Name = "no-foundry-key", Type = "anthropic", FoundryResource = "res", FoundryApiKeyEnvVar = "CYVAZA_TEST_UNSET" },
            ["no-openai-key"] = new() { Name = "no-openai-key", Type = "openai", ApiKeyEnvVar = "CYVAZA_TEST_UNSET" },
            ["no-azure-endpoint"] = new() { Name = "no-azure-endpoint", Type = "azure-openai", ApiKey = "k" },
            ["no-azure-key"] = new() { Name = "no-azure-key", Type = "azure-openai", Endpoint = "https://a.example", ApiKeyEnvVar = "CYVAZA_TEST_UNSET" },
            ["no-opencode-key"] = new() { Name = "no-opencode-key", Type = "opencode-go", ApiKeyEnvVar = "CYVAZA_TEST_UNSET" },
            ["no-gateway-key"] = new() { Name = "no-gateway-key", Type = "lr-ai-gateway", Endpoint = "https://g.example", ApiKeyEnvVar = "CYVAZA_TEST_UNSET" },
            ["no-gateway-endpoint"] = new() { Name = "no-gateway-endpoint", Type = "lr-ai-gateway", ApiKey = "k" },
            ["odd"] = new() { Name = "odd", Type = "Anthropic" },
        };
        // Takes the providers, the default provider name and a logger factory. The using statement
        // disposes the factory when the test ends.
        using var factory = new ChatClientFactory(providers, "local", NullLoggerFactory.Instance);

        foreach (var name in providers.Keys.Take(9))
        {
            // The name before the slash selects the dictionary entry, and the model part can be
            // any text.
            var client = factory.Create($"{name}/some-model");
            // Retry and cost tracking wrap every client; the status bar finds the tracker through them.
            Assert.NotNull(CostTrackingChatClient.FindIn(client));
        }

        (string Name, string Message)[] refusals =
        [
            ("no-foundry-key", "Anthropic Foundry API key not found"),
            ("no-openai-key", "OpenAI API key not found"),
            ("no-azure-endpoint", "Azure OpenAI endpoint not configured"),
            ("no-azure-key", "Azure OpenAI API key not found"),
            ("no-opencode-key", "OpenCode Go API key not found"),
            ("no-gateway-key", "lr-ai-gateway API key not found"),
            ("no-gateway-endpoint", "lr-ai-gateway endpoint not configured"),
            ("odd", "Unknown provider type: Anthropic"),
        ];
        // Each refusal must be an InvalidOperationException whose message starts with the listed
        // text. The "odd" case shows that type names are matched case-sensitively.
        foreach (var (name, message) in refusals)
            Assert.StartsWith(message, Assert.Throws<InvalidOperationException>(() => factory.Create($"{name}/m")).Message);
    }
}

/// <summary>
/// Runs RetryChatClient over FlakyClient with no delay and counts calls to tell retried failures
/// from those passed straight through.
/// </summary>
public class RetryChatClientTests
{
    /// <summary>Fails with the given exceptions in turn, then answers.</summary>
    private sealed class FlakyClient(params Exception[] failures) : IChatClient
    {
        /// <summary>
        /// Counts every attempt, failed or answered.
        /// </summary>
        public int Calls;

        /// <summary>
        /// Calls++ compares the old count and then increments, so failures[Calls - 1] is this
        /// attempt's failure. With one failure, call 1 throws it and call 2 answers "ok".
        /// </summary>
        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default) =>
            Calls++ < failures.Length
                ? Task.FromException<ChatResponse>(failures[Calls - 1])
                : Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, "ok")));
        /// <summary>
        /// Streaming is never called here.
        /// </summary>
        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default) =>
            throw new NotSupportedException();
        public object? GetService(Type service_type, object? key = null) => null;
        public void Dispose() { }
    }

    [Fact]
    public async Task Retries_a_503_and_lets_the_tracker_be_found()
    {
        // A 503 is expected to be retried: one failure followed by an answer gives 2 calls.
        var inner = new FlakyClient(new HttpRequestException("busy", null, HttpStatusCode.ServiceUnavailable));
        var tracker = new CostTrackingChatClient(inner, "local");
        // A BaseDelay of zero keeps the test from waiting between attempts.
        var retry = new RetryChatClient(tracker, 3) { BaseDelay = TimeSpan.Zero };

        Assert.Equal("ok", (await retry.GetResponseAsync("hi")).Text);
        Assert.Equal(2, inner.Calls);
        // FindIn must see through the retry wrapper to the very tracker instance inside it.
        Assert.Same(tracker, CostTrackingChatClient.FindIn(retry));
    }

    [Fact]
    public async Task Does_not_retry_a_cancellation_or_a_refusal()
    {
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // The exception carries the same cancelled token the call receives, so it reads as a real
        // cancellation and only one call is expected.
        var inner = new FlakyClient(new OperationCanceledException(cancelled.Token));
        var retry = new RetryChatClient(inner, 3) { BaseDelay = TimeSpan.Zero };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => retry.GetResponseAsync("hi", cancellationToken: cancelled.Token));
        Assert.Equal(1, inner.Calls);

        // A 401 is expected to be thrown unchanged after a single call.
        inner = new FlakyClient(new HttpRequestException("no", null, HttpStatusCode.Unauthorized));
        retry = new RetryChatClient(inner, 3) { BaseDelay = TimeSpan.Zero };
        await Assert.ThrowsAsync<HttpRequestException>(() => retry.GetResponseAsync("hi"));
        Assert.Equal(1, inner.Calls);
    }
}
