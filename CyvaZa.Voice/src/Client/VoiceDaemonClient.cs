using System.Net.Sockets;
using CyvaZa.Core.Config;
using CyvaZa.Voice.Protocol;
using StreamJsonRpc;

namespace CyvaZa.Voice.Client;

/// <summary>
/// Client for lr-voice-daemon. Connects via Unix socket and exposes voice operations.
/// </summary>
public sealed class VoiceDaemonClient : IDisposable
{
    /// <summary>
    /// The socket, stream and rpc fields are written together under _connectionLock, so a reader
    /// holding the lock never sees a mix of old and new objects.
    /// </summary>
    private Socket? _socket;
    private NetworkStream? _networkStream;
    private JsonRpc? _rpc;
    /// <summary>
    /// A short per-instance id built from the first 12 hex digits of a GUID; every request carries
    /// it, so the daemon can tell this client apart from others on the same socket.
    /// </summary>
    private readonly string _clientId = Guid.NewGuid().ToString("N")[..12];
    private readonly string? _clientName;
    private volatile VoiceActivity _activity = VoiceActivity.Idle;
    private volatile bool _ttsAutoMode;
    private volatile bool _disposed;
    /// <summary>
    /// Set to 1 while a connection attempt is in flight and reset in the finally block; it is an
    /// int rather than a bool so Interlocked can test and set it.
    /// </summary>
    private int _connecting;
    private readonly object _connectionLock = new();

    /// <summary>Raised when streaming text arrives from STT.</summary>
    public event Action<string>? OnStreamingText;

    /// <summary>Raised when final transcription is ready.</summary>
    public event Action<string>? OnFinalText;

    /// <summary>Raised on voice error.</summary>
    public event Action<string>? OnError;

    /// <summary>Raised when activity changes.</summary>
    public event Action<VoiceActivity>? OnActivityChanged;

    /// <summary>Raised when auto TTS mode changes.</summary>
    public event Action<bool>? OnAutoModeChanged;

    /// <summary>Current voice activity.</summary>
    public VoiceActivity Activity => _activity;

    /// <summary>Whether TTS auto mode is enabled.</summary>
    public bool TtsAutoMode => _ttsAutoMode;

    /// <summary>Whether connected to the daemon.</summary>
    public bool IsConnected
    {
        get
        {
            JsonRpc? rpc;
            lock (_connectionLock) { rpc = _rpc; }
            return rpc is not null && !rpc.IsDisposed;
        }
    }

    public VoiceDaemonClient(string? clientName = null)
    {
        _clientName = clientName;
    }

    /// <summary>
    /// Connects to the voice daemon, starting it if necessary.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken ct)
    {
        var socketPath = ConfigPaths.VoiceSocketPath;

        // Check if daemon is running; a socket file left by a dead daemon refuses the connection,
        // and then the daemon is started too (its start removes the stale file)
        if (!File.Exists(socketPath) || !await ConnectToSocketAsync(socketPath, ct).ConfigureAwait(false))
        {
            // Try to start the daemon
            if (!await TryStartDaemonAsync(ct).ConfigureAwait(false))
            {
                return false;
            }
        }

        // Connected already when the running daemon answered above
        return IsConnected || await ConnectToSocketAsync(socketPath, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Tells the daemon to start listening.
    /// </summary>
    public void StartListening()
    {
        var rpc = CaptureRpc();
        if (rpc is null) return;

        try
        {
            // The returned task is not awaited, so the call comes back before the daemon answers;
            // this catch only sees exceptions thrown while sending, and later failures are not
            // reported.
            rpc.InvokeWithCancellationAsync("voice/startListening",
                [new StartListeningParams(_clientId)],
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Failed to start listening: {ex.Message}");
        }
    }

    /// <summary>
    /// Tells the daemon to stop listening and finalize.
    /// </summary>
    public async Task<string?> StopListeningAsync(bool normalize = true)
    {
        var rpc = CaptureRpc();
        if (rpc is null) return null;

        try
        {
            // Unlike ForceStop, this awaits the daemon's reply so it can return the final
            // transcript; the result is null if there is no connection or the call fails.
            var result = await rpc.InvokeWithCancellationAsync<StopListeningResult>("voice/stopListening",
                [new StopListeningParams(_clientId, normalize)],
                CancellationToken.None).ConfigureAwait(false);
            return result.FinalText;
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Failed to stop listening: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Force stops listening (interrupt).
    /// </summary>
    public void ForceStop()
    {
        var rpc = CaptureRpc();
        if (rpc is null) return;

        try
        {
            // Sends the same method as StopListeningAsync but with normalization off and without
            // waiting for the reply, so an interrupt never blocks on finalization.
            rpc.InvokeWithCancellationAsync("voice/stopListening",
                [new StopListeningParams(_clientId, Normalize: false)],
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Failed to force stop: {ex.Message}");
        }
    }

    /// <summary>
    /// Cancels listening without finalizing (user released mic to cancel).
    /// </summary>
    public void CancelListening()
    {
        var rpc = CaptureRpc();
        if (rpc is null) return;

        try
        {
            rpc.InvokeWithCancellationAsync("voice/cancelListening",
                [new CancelListeningParams(_clientId)],
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Failed to cancel listening: {ex.Message}");
        }
    }

    /// <summary>
    /// Tells the daemon to speak text.
    /// </summary>
    public async Task SpeakAsync(string text, bool isAuto, CancellationToken ct)
    {
        var rpc = CaptureRpc();
        if (rpc is null) return;

        try
        {
            // Cancelling ct abandons the wait here and is swallowed as a normal stop; stopping
            // playback itself is done through StopSpeaking.
            await rpc.InvokeWithCancellationAsync("voice/speak",
                [new SpeakParams(_clientId, text, isAuto)],
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected when stopping speech
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Failed to speak: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops current speech playback.
    /// </summary>
    public void StopSpeaking()
    {
        var rpc = CaptureRpc();
        if (rpc is null) return;

        try
        {
            rpc.InvokeWithCancellationAsync("voice/stopSpeaking",
                [new StopSpeakingParams(_clientId)],
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Failed to stop speaking: {ex.Message}");
        }
    }

    /// <summary>
    /// Toggles TTS auto mode.
    /// </summary>
    public bool ToggleAutoMode()
    {
        // The toggle is based on the local copy, which the daemon's autoModeChanged notification
        // may later overwrite.
        var newVal = !_ttsAutoMode;

        var rpc = CaptureRpc();
        if (rpc is not null)
        {
            try
            {
                // The call is not awaited, so the local value flips as soon as the send starts; if
                // the daemon disagrees, its notification corrects _ttsAutoMode afterwards.
                rpc.InvokeWithCancellationAsync("voice/setTtsAutoMode",
                    [new SetTtsAutoModeParams(newVal)],
                    CancellationToken.None).ConfigureAwait(false);
                _ttsAutoMode = newVal;
            }
            catch
            {
                // Will be updated via notification
            }
        }
        else
        {
            // With no connection the toggle is kept locally only and is not sent to the daemon on
            // the next connect.
            _ttsAutoMode = newVal;
        }

        return _ttsAutoMode;
    }

    private static async Task<bool> TryStartDaemonAsync(CancellationToken ct)
    {
        // Look for the daemon executable
        var daemonName = "lr-voice-daemon";

        try
        {
            // Start daemon in background
            var startInfo = new System.Diagnostics.ProcessStartInfo(daemonName, "start --background")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // The process is started with "start --background" and waited on until it exits, on
            // the expectation that it leaves the daemon running and exits itself.
            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            // Wait for process to exit (daemon will fork)
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }

        // Wait for socket to appear with exponential backoff
        const int maxRetries = 30;
        // Delays run 100, 200, 400, 800 ms and then stay at 1000 ms, so 30 polls wait about 26.5 s
        // in all before the final check.
        var retryDelayMs = 100;
        for (var i = 0; i < maxRetries; i++)
        {
            if (File.Exists(ConfigPaths.VoiceSocketPath))
            {
                return true;
            }

            await Task.Delay(retryDelayMs, ct).ConfigureAwait(false);
            retryDelayMs = Math.Min(retryDelayMs * 2, 1000);
        }

        return File.Exists(ConfigPaths.VoiceSocketPath);
    }

    /// <summary>
    /// Returns the current RPC connection, or null if not connected.
    /// </summary>
    private JsonRpc? CaptureRpc()
    {
        lock (_connectionLock)
        {
            var rpc = _rpc;
            return rpc is null || rpc.IsDisposed ? null : rpc;
        }
    }

    private async Task<bool> ConnectToSocketAsync(string socketPath, CancellationToken ct)
    {
        // Prevent concurrent connections
        if (Interlocked.CompareExchange(ref _connecting, 1, 0) != 0)
        {
            return false;
        }

        const int maxRetries = 3;
        var retryDelayMs = 500;

        try
        {
            for (var attempt = 0; attempt < maxRetries; attempt++)
            {
                Socket? socket = null;
                NetworkStream? networkStream = null;
                JsonRpc? rpc = null;

                try
                {
                    socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                    var endpoint = new UnixDomainSocketEndPoint(socketPath);
                    await socket.ConnectAsync(endpoint, ct).ConfigureAwait(false);

                    // ownsSocket makes disposing the stream also close the socket; the socket is
                    // still disposed separately on every error path.
                    networkStream = new NetworkStream(socket, ownsSocket: true);

                    var formatter = new SystemTextJsonFormatter();
                    var handler = new NewLineDelimitedMessageHandler(networkStream, networkStream, formatter);
                    rpc = new JsonRpc(handler);

                    // Wire up notification handlers
                    rpc.AddLocalRpcMethod("voice/streamingText", (StreamingTextNotification notification) =>
                    {
                        OnStreamingText?.Invoke(notification.Text);
                    });

                    rpc.AddLocalRpcMethod("voice/finalText", (FinalTextNotification notification) =>
                    {
                        OnFinalText?.Invoke(notification.Text);
                    });

                    rpc.AddLocalRpcMethod("voice/error", (VoiceErrorNotification notification) =>
                    {
                        OnError?.Invoke(notification.Message);
                    });

                    rpc.AddLocalRpcMethod("voice/activityChanged", (ActivityChangedNotification notification) =>
                    {
                        // An activity name that does not match VoiceActivity is dropped without
                        // changing state or raising an event.
                        if (Enum.TryParse<VoiceActivity>(notification.Activity, out var activity))
                        {
                            _activity = activity;
                            OnActivityChanged?.Invoke(activity);
                        }
                    });

                    rpc.AddLocalRpcMethod("voice/autoModeChanged", (AutoModeChangedNotification notification) =>
                    {
                        _ttsAutoMode = notification.Enabled;
                        OnAutoModeChanged?.Invoke(notification.Enabled);
                    });

                    // Handle disconnection
                    rpc.Disconnected += (_, _) =>
                    {
                        // A connection whose registration failed is disposed below and was never
                        // this client's: it changes no activity and starts no reconnect of its own.
                        lock (_connectionLock)
                        {
                            if (!_disposed && _rpc != rpc) return;
                        }

                        _activity = VoiceActivity.Idle;
                        OnActivityChanged?.Invoke(VoiceActivity.Idle);

                        if (!_disposed)
                        {
                            _ = Task.Run(TryReconnectAsync);
                        }
                    };

                    // Handlers must be registered before StartListening; StreamJsonRpc does not
                    // allow adding local methods once it is listening.
                    rpc.StartListening();

                    // Connect and register as a client
                    await rpc.InvokeWithCancellationAsync<ConnectResult>("voice/connect",
                        [new ConnectParams(_clientId, _clientName)],
                        ct).ConfigureAwait(false);

                    // Atomic swap under lock so readers see consistent state
                    lock (_connectionLock)
                    {
                        _socket = socket;
                        _networkStream = networkStream;
                        _rpc = rpc;
                    }

                    return true;
                }
                catch (SocketException) when (attempt < maxRetries - 1)
                {
                    rpc?.Dispose();
                    networkStream?.Dispose();
                    socket?.Dispose();
                    await Task.Delay(retryDelayMs, ct).ConfigureAwait(false);
                    retryDelayMs *= 2;
                    continue;
                }
                catch (Exception)
                {
                    rpc?.Dispose();
                    networkStream?.Dispose();
                    socket?.Dispose();
                    return false;
                }
            }
        }
        finally
        {
            // Always cleared, including after success, so a later reconnect can run.
            Interlocked.Exchange(ref _connecting, 0);
        }

        return false;
    }

    private async Task TryReconnectAsync()
    {
        const int maxRetries = 5;
        var retryDelayMs = 1000;

        for (var attempt = 0; attempt < maxRetries && !_disposed; attempt++)
        {
            // The wait comes before each try, giving 1, 2, 4, 8 and 16 s (capped at 16 s) across
            // the five attempts. The loop stops early once the client is disposed.
            await Task.Delay(retryDelayMs).ConfigureAwait(false);
            retryDelayMs = Math.Min(retryDelayMs * 2, 16000);

            var socketPath = ConfigPaths.VoiceSocketPath;
            // A missing socket file counts as a failed attempt; the daemon is never restarted from
            // here.
            if (File.Exists(socketPath) && await ConnectToSocketAsync(socketPath, CancellationToken.None).ConfigureAwait(false))
            {
                return;
            }
        }
    }

    public void Dispose()
    {
        // Set first so the Disconnected handler, which disposing rpc will raise, does not start a
        // reconnect.
        _disposed = true;

        // Capture references under lock, then clear so callers fall through gracefully
        JsonRpc? rpc;
        Socket? socket;
        NetworkStream? networkStream;
        lock (_connectionLock)
        {
            rpc = _rpc;
            socket = _socket;
            networkStream = _networkStream;
            _rpc = null;
            _socket = null;
            _networkStream = null;
        }

        // Send disconnect notification
        if (rpc is not null && !rpc.IsDisposed)
        {
            try
            {
                // Fire and forget; the continuation only observes the task so a send failure is
                // not left unobserved, and the rpc is disposed right after, so delivery is not
                // guaranteed.
                rpc.NotifyAsync("voice/disconnect", new DisconnectParams(_clientId))
                    .ContinueWith(_ => { }, TaskContinuationOptions.ExecuteSynchronously);
            }
            catch
            {
            }
        }

        rpc?.Dispose();
        networkStream?.Dispose();
        socket?.Dispose();
    }
}
