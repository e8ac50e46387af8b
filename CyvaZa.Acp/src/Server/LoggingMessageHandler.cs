using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace CyvaZa.Acp.Server;

/// <summary>
/// Transparent decorator that logs every raw JSON-RPC message in both directions.
/// Useful for protocol compliance debugging during ACP development.
/// </summary>
internal sealed class LoggingMessageHandler : IJsonRpcMessageHandler, IDisposable
{
    private readonly IJsonRpcMessageHandler _inner;
    private readonly StreamWriter _writer;
    private readonly object _lock = new();

    public LoggingMessageHandler(IJsonRpcMessageHandler inner, string log_path)
    {
        _inner = inner;
        // The log file is truncated on every construction, so each run starts with an empty log;
        // AutoFlush keeps lines on disk even if the process dies mid-session.
        _writer = new StreamWriter(log_path, append: false) { AutoFlush = true };
    }

    public bool CanRead => _inner.CanRead;
    public bool CanWrite => _inner.CanWrite;
    public IJsonRpcMessageFormatter Formatter => _inner.Formatter;

    public async ValueTask<JsonRpcMessage> ReadAsync(CancellationToken cancellation_token)
    {
        var message = await _inner.ReadAsync(cancellation_token);
        // A null read is not logged; the message is still passed through unchanged.
        if (message is not null)
            Log("<--", Describe(message));
        return message;
    }

    public async ValueTask WriteAsync(JsonRpcMessage content, CancellationToken cancellation_token)
    {
        // Outgoing messages are logged before the write, so a message that fails to send still
        // appears in the log.
        Log("-->", Describe(content));
        await _inner.WriteAsync(content, cancellation_token);
    }

    public void Dispose()
    {
        // JsonRpc, which owns this handler, and the server both dispose it, possibly at once; the
        // lock keeps the second from flushing a writer the first is closing.
        lock (_lock)
            _writer.Dispose();
    }

    private void Log(string direction, string text)
    {
        var ts = DateTime.Now.ToString("HH:mm:ss.fff");
        var line = $"{ts} {direction} {text}";
        // Reads and writes can run concurrently, so the lock keeps whole lines from interleaving
        // in the shared writer.
        lock (_lock)
            _writer.WriteLine(line);
    }

    /// <summary>
    /// Notifications must be matched before plain requests, because a notification is also a
    /// JsonRpcRequest.
    /// </summary>
    private static string Describe(JsonRpcMessage message) => message switch
    {
        JsonRpcRequest { IsNotification: true } n => $"notification {n.Method}",
        JsonRpcRequest r => $"request id={r.RequestId} {r.Method}",
        JsonRpcResult r => $"result id={r.RequestId}",
        JsonRpcError e => $"error id={e.RequestId} code={e.Error?.Code} message={e.Error?.Message}",
        _ => message.GetType().Name,
    };
}
