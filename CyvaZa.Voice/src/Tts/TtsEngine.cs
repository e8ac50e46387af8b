using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyvaZa.Core.Config;
using CyvaZa.Core.Providers;
using Microsoft.Extensions.AI;

namespace CyvaZa.Voice.Tts;

public sealed class TtsEngine : IDisposable
{
    private readonly TtsNormalizer _normalizer;
    private readonly VoiceConfig _config;
    private readonly VoiceState _state;
    private readonly PiperSynthesizer _synthesizer = new();
    private readonly object _cts_lock = new();
    private CancellationTokenSource? _playback_cts;
    private int _last_spoken_message_hash;

    public event Action<string>? OnError;

    public TtsEngine(VoiceConfig config, VoiceState state, IChatClientFactory client_factory)
    {
        _config = config;
        _state = state;
        _normalizer = new TtsNormalizer(client_factory, config.TtsNormalizationModel);
    }

    /// <summary>
    /// Starting a new reading cancels the previous one; every exit path sets the activity back to
    /// Idle.
    /// </summary>
    public async Task SpeakAsync(string text, bool is_auto, CancellationToken ct)
    {
        StopPlayback();

        CancellationToken playback_token;
        lock (_cts_lock)
        {
            _playback_cts?.Dispose();
            _playback_cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            playback_token = _playback_cts.Token;
        }

        try
        {
            _state.SetActivity(VoiceActivity.Normalizing);

            string normalized;
            if (is_auto)
            {
                // Auto mode may produce nothing to say, and then the call stays silent rather than
                // reporting an error.
                normalized = await _normalizer.NormalizeForAutoAsync(text, playback_token)
                    ?? string.Empty;
                if (string.IsNullOrEmpty(normalized))
                {
                    _state.SetActivity(VoiceActivity.Idle);
                    return;
                }
            }
            else
            {
                normalized = await _normalizer.NormalizeForManualAsync(text, playback_token);
            }

            // piper and play run together through a pipe, so sound starts with the first audio:
            // the whole call counts as Speaking, which is what lets Esc stop it.
            _state.SetActivity(VoiceActivity.Speaking);

            await _synthesizer.SynthesizeAndPlayAsync(
                normalized, _config.TtsVoice, _config.TtsSampleRate, playback_token);

            _state.SetActivity(VoiceActivity.Idle);
        }
        catch (VoiceException ex)
        {
            _state.SetActivity(VoiceActivity.Idle);
            OnError?.Invoke(ex.Message);
        }
        catch (OperationCanceledException)
        {
            // A stop or a newer reading that cancelled this one has set Idle already, and the newer
            // reading may have moved on since; only a cancel through ct is left to this call.
            bool own;
            lock (_cts_lock) { own = _playback_cts?.Token == playback_token; }
            if (own) _state.SetActivity(VoiceActivity.Idle);
        }
        catch (Exception)
        {
            // Any other failure (the model call, piper) still reaches the caller, after Idle.
            _state.SetActivity(VoiceActivity.Idle);
            throw;
        }
    }

    /// <summary>
    /// A manual request always speaks; an auto request skips a response whose hash matches the last
    /// one spoken, so the same reply is not read twice.
    /// </summary>
    public async Task SpeakLastResponseAsync(
        IReadOnlyList<ChatMessage> messages,
        bool is_auto,
        CancellationToken ct)
    {
        var last_assistant = MessageTextExtractor.ExtractLastAssistantText(messages);

        if (last_assistant is null)
        {
            OnError?.Invoke("No assistant response to speak.");
            return;
        }

        // String hashes are randomized per process and may collide, so a matching hash only means
        // "probably the same text" within this run.
        var hash = last_assistant.GetHashCode();
        if (is_auto && hash == _last_spoken_message_hash)
        {
            return; // already spoken this response
        }
        _last_spoken_message_hash = hash;

        await SpeakAsync(last_assistant, is_auto, ct);
    }

    public void StopPlayback()
    {
        lock (_cts_lock)
        {
            try
            {
                _playback_cts?.Cancel();
                _playback_cts?.Dispose();
                _playback_cts = null;
            }
            catch (ObjectDisposedException)
            {
                // Race: CancellationTokenSource already disposed — nothing to stop.
            }
        }
        // Idle is set even when nothing was playing, so a stop always leaves the state consistent.
        _state.SetActivity(VoiceActivity.Idle);
    }

    /// <summary>Toggles auto-read on/off. Returns the new state.</summary>
    public bool ToggleAutoMode()
    {
        var new_state = !_state.TtsAutoMode;
        _state.SetAutoMode(new_state);
        return new_state;
    }

    public void Dispose() => StopPlayback();
}
