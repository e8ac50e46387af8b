using System.ClientModel;
using System.Net;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.AI;

namespace CyvaZa.Core.Providers.Middleware;

/// <summary>
/// Retries transient provider failures (timeouts, 429, 5xx) with exponential backoff. The caller's
/// own cancellation is never retried, and a stream is retried only before its first update, so no
/// text reaches the caller twice. A DelegatingChatClient, so CostTrackingChatClient.FindIn walks
/// through it.
/// </summary>
public sealed class RetryChatClient : DelegatingChatClient
{
    private readonly int _max_retries;

    /// <summary>First backoff delay; doubled on each further attempt.</summary>
    internal TimeSpan BaseDelay { get; init; } = TimeSpan.FromSeconds(1);

    public RetryChatClient(IChatClient inner, int max_retries) : base(inner)
    {
        _max_retries = max_retries;
    }

    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // The messages are materialised once so every attempt sends the same history.
        var message_list = messages as IList<ChatMessage> ?? messages.ToList();
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return await base.GetResponseAsync(message_list, options, cancellationToken);
            }
            catch (Exception ex) when (attempt < _max_retries && IsTransient(ex, cancellationToken))
            {
                await Task.Delay(BaseDelay * Math.Pow(2, attempt), cancellationToken);
            }
        }
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var message_list = messages as IList<ChatMessage> ?? messages.ToList();
        for (int attempt = 0; ; attempt++)
        {
            var enumerator = base.GetStreamingResponseAsync(message_list, options, cancellationToken).GetAsyncEnumerator(cancellationToken);
            bool has_first;
            try
            {
                has_first = await enumerator.MoveNextAsync();
            }
            catch (Exception ex) when (attempt < _max_retries && IsTransient(ex, cancellationToken))
            {
                await enumerator.DisposeAsync();
                await Task.Delay(BaseDelay * Math.Pow(2, attempt), cancellationToken);
                continue;
            }

            // Once the first update is out, failures reach the caller as they are.
            await using (enumerator)
            {
                if (!has_first)
                    yield break;
                yield return enumerator.Current;
                while (await enumerator.MoveNextAsync())
                    yield return enumerator.Current;
            }
            yield break;
        }
    }

    /// <summary>
    /// A timeout (a cancellation the caller did not ask for), a 429, a 5xx or a dropped connection
    /// counts as transient; anything else, and every cancellation the caller asked for, does not.
    /// </summary>
    internal static bool IsTransient(Exception ex, CancellationToken caller_token)
    {
        if (caller_token.IsCancellationRequested)
            return false;
        int? status = ex switch
        {
            HttpRequestException http => (int?)http.StatusCode,
            ClientResultException client_result => client_result.Status,
            _ => null,
        };
        if (status is int code && code != 0)
            return code == (int)HttpStatusCode.TooManyRequests || code == (int)HttpStatusCode.RequestTimeout || code >= 500;
        return ex is TimeoutException or OperationCanceledException or HttpRequestException or IOException
            || (ex.InnerException is { } inner && IsTransient(inner, caller_token));
    }
}
