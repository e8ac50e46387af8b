/*
 * Connects the optional voice sources (local speech-to-text and text-to-speech engines, the voice
 * state, a voice daemon client) to the UI state and to the agent loop. Recognised text, both
 * streaming and final, goes into one channel. Errors are written to the shared state's error
 * message and the refresh flag is set. After each agent turn, the last assistant reply can be
 * spoken automatically. Each handler is kept in a field so Dispose can remove the same delegate
 * instance, because a new lambda would not unsubscribe.
 */
using System.Threading.Channels;
using CyvaZa.Core.Agent;
using CyvaZa.Voice;
using CyvaZa.Voice.Stt;
using CyvaZa.Voice.Tts;
using CyvaZa.Voice.Client;

namespace CyvaZa.Tui.Voice;

internal sealed class VoiceEventBridge : IDisposable
{
    private readonly SttEngine? _stt_engine;
    private readonly TtsEngine? _tts_engine;
    private readonly VoiceState? _voice_state;
    private readonly VoiceDaemonClient? _voice_client;
    private readonly AgentLoop _agent_loop;
    /// <summary>
    /// Receives both partial and final transcripts, so readers cannot tell them apart by channel
    /// alone.
    /// </summary>
    private readonly Channel<string> _voice_text_channel;
    private readonly SpectreAppState _state;

    /// <summary>
    /// These fields stay null when their source was not passed in, which is why Dispose checks each
    /// one.
    /// </summary>
    private readonly Action<string> _on_stt_streaming;
    private readonly Action<string> _on_stt_final;
    private readonly Action<string> _on_stt_error;
    private readonly Action<VoiceActivity> _on_voice_state_changed;
    private readonly Action<string> _on_tts_error;
    private readonly Action<string> _on_client_streaming;
    private readonly Action<string> _on_client_final;
    private readonly Action<string> _on_client_error;
    private readonly Action<VoiceActivity> _on_client_activity;
    private readonly Action _on_turn_complete_auto_tts;

    public VoiceEventBridge(
        SttEngine? stt_engine,
        TtsEngine? tts_engine,
        VoiceState? voice_state,
        VoiceDaemonClient? voice_client,
        AgentLoop agent_loop,
        Channel<string> voice_text_channel,
        SpectreAppState state)
    {
        _stt_engine = stt_engine;
        _tts_engine = tts_engine;
        _voice_state = voice_state;
        _voice_client = voice_client;
        _agent_loop = agent_loop;
        _voice_text_channel = voice_text_channel;
        _state = state;

        if (_stt_engine is not null)
        {
            // The voice log is cleared only when a local speech-to-text engine is present.
            VoiceLog.Clear();
            VoiceLog.Write("VoiceEventBridge", "Voice engine wired");

            _on_stt_streaming = text =>
            {
                VoiceLog.Write("VoiceEventBridge", $"OnStreamingText received: '{text}'");
                // TryWrite never waits. If it returns false, that piece of text is not delivered.
                _voice_text_channel.Writer.TryWrite(text);
            };

            _on_stt_final = text =>
            {
                VoiceLog.Write("VoiceEventBridge", $"OnFinalText received: '{text}'");
                _voice_text_channel.Writer.TryWrite(text);
            };

            _on_stt_error = message =>
            {
                VoiceLog.Write("VoiceEventBridge", $"OnError: {message}");
                _state.VoiceErrorMessage = $"  Voice: {message}";
                // Interlocked.Exchange sets the flag to 1 atomically, so handlers firing on other
                // threads need no lock.
                Interlocked.Exchange(ref _state.RefreshRequestedFlag, 1);
            };

            _stt_engine.OnStreamingText += _on_stt_streaming;
            _stt_engine.OnFinalText += _on_stt_final;
            _stt_engine.OnError += _on_stt_error;
        }

        if (_voice_state is not null)
        {
            _on_voice_state_changed = _ => Interlocked.Exchange(ref _state.RefreshRequestedFlag, 1);
            _voice_state.OnActivityChanged += _on_voice_state_changed;
        }

        if (_tts_engine is not null)
        {
            _on_tts_error = message =>
            {
                _state.VoiceErrorMessage = $"  TTS: {message}";
                Interlocked.Exchange(ref _state.RefreshRequestedFlag, 1);
            };

            _tts_engine.OnError += _on_tts_error;
        }

        if (_voice_client is not null)
        {
            _on_client_streaming = text => _voice_text_channel.Writer.TryWrite(text);
            _on_client_final = text => _voice_text_channel.Writer.TryWrite(text);
            _on_client_error = message =>
            {
                _state.VoiceErrorMessage = $"  Voice: {message}";
                Interlocked.Exchange(ref _state.RefreshRequestedFlag, 1);
            };
            _on_client_activity = _ => Interlocked.Exchange(ref _state.RefreshRequestedFlag, 1);

            _voice_client.OnStreamingText += _on_client_streaming;
            _voice_client.OnFinalText += _on_client_final;
            _voice_client.OnError += _on_client_error;
            _voice_client.OnActivityChanged += _on_client_activity;
        }

        // The agent loop is always subscribed, even with no voice source. AutoTtsOnTurnComplete
        // then does nothing.
        _on_turn_complete_auto_tts = AutoTtsOnTurnComplete;
        _agent_loop.OnTurnComplete += _on_turn_complete_auto_tts;
    }

    /// <summary>
    /// The local engine wins when it exists and its auto mode is on. The daemon client speaks only
    /// when that first branch does not apply.
    /// </summary>
    private void AutoTtsOnTurnComplete()
    {
        if (_tts_engine is not null && (_voice_state?.TtsAutoMode ?? false))
        {
            // Task.Run returns at once, so the turn-complete event is not held up by speech.
            // Faults are caught inside the task, because nothing awaits it.
            _ = Task.Run(async () =>
            {
                try
                {
                    // CancellationToken.None means the bridge itself never stops this speech once
                    // started.
                    await _tts_engine.SpeakLastResponseAsync(_agent_loop.Messages, true, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _state.VoiceErrorMessage = $"  Auto-speak error: {ex.Message}";
                    Interlocked.Exchange(ref _state.RefreshRequestedFlag, 1);
                }
            });
        }
        else if (_voice_client is not null && _voice_client.TtsAutoMode)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var text = MessageTextExtractor.ExtractLastAssistantText(_agent_loop.Messages);
                    // A null result means there is no assistant text to speak, and nothing is
                    // sent.
                    if (text is not null)
                    {
                        await _voice_client.SpeakAsync(text, true, CancellationToken.None);
                    }
                }
                catch (Exception ex)
                {
                    _state.VoiceErrorMessage = $"  Auto-speak error: {ex.Message}";
                    Interlocked.Exchange(ref _state.RefreshRequestedFlag, 1);
                }
            });
        }
    }

    /// <summary>
    /// Removes each stored handler only when its source exists and the handler was created,
    /// matching the conditions used in the constructor.
    /// </summary>
    public void Dispose()
    {
        if (_stt_engine is not null)
        {
            if (_on_stt_streaming is not null) _stt_engine.OnStreamingText -= _on_stt_streaming;
            if (_on_stt_final is not null) _stt_engine.OnFinalText -= _on_stt_final;
            if (_on_stt_error is not null) _stt_engine.OnError -= _on_stt_error;
        }

        if (_voice_state is not null && _on_voice_state_changed is not null)
            _voice_state.OnActivityChanged -= _on_voice_state_changed;

        if (_tts_engine is not null && _on_tts_error is not null)
            _tts_engine.OnError -= _on_tts_error;

        if (_voice_client is not null)
        {
            if (_on_client_streaming is not null) _voice_client.OnStreamingText -= _on_client_streaming;
            if (_on_client_final is not null) _voice_client.OnFinalText -= _on_client_final;
            if (_on_client_error is not null) _voice_client.OnError -= _on_client_error;
            if (_on_client_activity is not null) _voice_client.OnActivityChanged -= _on_client_activity;
        }

        // Always removed, because it is always added.
        _agent_loop.OnTurnComplete -= _on_turn_complete_auto_tts;
    }
}
