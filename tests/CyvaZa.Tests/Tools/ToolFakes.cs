/*
 * Fakes shared by the tool and TUI tests. TestToolContext allows every call and answers questions
 * with a fixed string, and ScriptedChatClient plays back queued replies and records every request.
 * FakeFactory hands out its clients in turn and records the model ids asked for, and OneShotServer
 * answers a single HTTP request on loopback. Requests and model ids are recorded under locks, so
 * several tasks can call in at once.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;
using CyvaZa.Core.Tools;
using Microsoft.Extensions.AI;

namespace CyvaZa.Tests.Tools;

/// <summary>Allows every tool and answers every question with <c>answer</c>, keeping the questions.</summary>
internal sealed class TestToolContext(string working_directory, string answer = "blue") : IToolContext
{
    public List<string> Questions { get; } = [];
    public string WorkingDirectory => working_directory;
    /// <summary>
    /// With Auto mode and a RequestPermissionAsync that always allows, no tool call in these tests
    /// waits on a prompt.
    /// </summary>
    public PermissionMode CurrentPermissionMode => PermissionMode.Auto;
    public bool IsPlanMode => false;

    public Task<PermissionDecision> RequestPermissionAsync(ToolDescriptor tool, JsonElement input, CancellationToken cancellation_token, string? tool_call_id = null)
        => Task.FromResult(new PermissionDecision(PermissionVerdict.Allow));

    public Task<string> AskUserAsync(string question, CancellationToken cancellation_token)
    {
        Questions.Add(question);
        return Task.FromResult(answer);
    }

    public void ReportProgress(string message) { }
}

/// <summary>Answers each request with the next queued reply (then "done"), streamed or not, and records the requests.</summary>
internal sealed class ScriptedChatClient(params AIContent[][] replies) : IChatClient
{
    public Queue<AIContent[]> Replies { get; } = new(replies);
    public List<(List<ChatMessage> Messages, ChatOptions? Options)> Requests { get; } = [];

    private List<AIContent> Next(IEnumerable<ChatMessage> messages, ChatOptions? options)
    {
        // Recording and dequeuing share one lock, so the nth recorded request is the one that got
        // the nth reply.
        lock (Requests)
        {
            Requests.Add((messages.ToList(), options));
            // Each reply is copied into a new list; once the queue is empty, every further request
            // gets "done".
            return Replies.TryDequeue(out var reply) ? [.. reply] : [new TextContent("done")];
        }
    }

    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        => Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, Next(messages, options))));

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Task.Yield makes the stream complete asynchronously rather than inline.
        await Task.Yield();
        yield return new ChatResponseUpdate(ChatRole.Assistant, Next(messages, options));
    }

    public object? GetService(Type serviceType, object? serviceKey = null) => null;
    public void Dispose() { }
}

/// <summary>Hands out its clients in turn, the last one again once they run out.</summary>
internal sealed class FakeFactory(params IChatClient[] clients) : IChatClientFactory
{
    public List<string> Models { get; } = [];
    public IChatClient Create(string model_id)
    {
        // The count after the add is 1 on the first call, so clients are taken in order and the
        // index is clamped to the last; with two clients, calls 1, 2 and 3 get clients[0],
        // clients[1] and clients[1].
        lock (Models) { Models.Add(model_id); return clients[Math.Min(Models.Count, clients.Length) - 1]; }
    }
    public void DisposeClient(IChatClient client) { }
}

/// <summary>Serves one request on a free 127.0.0.1 port and keeps its raw URL.</summary>
internal sealed class OneShotServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public string? RawUrl { get; private set; }

    public OneShotServer(string content_type, string body)
    {
        // Port 0 lets the OS choose a free port, which is read and then released for HttpListener
        // to claim.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The background task serves one request, records its raw path and query, and writes the
        // body with the given content type.
        _ = Task.Run(async () =>
        {
            var context = await _listener.GetContextAsync();
            RawUrl = context.Request.RawUrl;
            context.Response.ContentType = content_type;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        });
    }

    /// <summary>
    /// Closing the listener stops it and releases the port.
    /// </summary>
    public void Dispose() => _listener.Close();
}
