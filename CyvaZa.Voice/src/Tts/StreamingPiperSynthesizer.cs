/*
 * Speaks text one sentence at a time. SynthesizeAndPlayAsync splits the text with a regular
 * expression and awaits PiperSynthesizer for each sentence in order, so the first sentence plays
 * before later ones are synthesized. A single CancellationTokenSource, replaced on each call and
 * guarded by _cts_lock, is linked to the caller's token. StopPlayback, DisposeAsync or a newer
 * call cancels it, and the running loop then stops before its next sentence. Cancellation ends a
 * call quietly, while other exceptions from the inner synthesizer propagate.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CyvaZa.Core.Config;

namespace CyvaZa.Voice.Tts;

/// <summary>
/// Streaming TTS decorator: splits text into sentences and plays each independently,
/// reducing perceived latency vs full-response-then-play.
/// </summary>
public sealed partial class StreamingPiperSynthesizer : ITtsBackend, IAsyncDisposable
{
    private readonly PiperSynthesizer _inner = new();
    private readonly object _cts_lock = new();
    private CancellationTokenSource? _playback_cts;
    private readonly string _voice_model;
    private readonly int _sample_rate;

    public StreamingPiperSynthesizer(string voice_model, int sample_rate)
    {
        _voice_model = voice_model;
        _sample_rate = sample_rate;
    }

    public Task InitializeAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Plays in sentence chunks: each sentence is synthesized and played in turn.
    /// </summary>
    public async Task SynthesizeAndPlayAsync(string text, CancellationToken ct)
    {
        // Cancels a reading still in progress so that it stops instead of continuing alongside
        // this one; the older loop breaks on its next token check or on
        // OperationCanceledException.
        StopPlayback();

        CancellationToken playback_token;
        lock (_cts_lock)
        {
            _playback_cts?.Dispose();
            _playback_cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            playback_token = _playback_cts.Token;
        }

        var sentences = SplitIntoSentences(text);
        foreach (var sentence in sentences)
        {
            // Checked between sentences because a cancel that lands after a sentence has finished
            // raises no exception.
            if (playback_token.IsCancellationRequested)
            {
                break;
            }
            if (string.IsNullOrWhiteSpace(sentence))
            {
                continue;
            }
            try
            {
                await _inner.SynthesizeAndPlayAsync(
                    sentence.Trim(), _voice_model, _sample_rate, playback_token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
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
    }

    private static string[] SplitIntoSentences(string text)
    {
        var sentences = new List<string>();
        var last_split = 0;

        // For example, "Done. Next? ok" matches the space after "." and after "?", giving "Done.",
        // "Next?" and the remainder "ok". "v3.2" has no whitespace after its dot and stays whole.
        foreach (Match m in SentenceEndPattern().Matches(text))
        {
            var end = m.Index + m.Length;
            var sentence = text[last_split..end].Trim();
            if (sentence.Length > 0)
            {
                sentences.Add(sentence);
            }
            last_split = end;
        }

        if (last_split < text.Length)
        {
            var remainder = text[last_split..].Trim();
            if (remainder.Length > 0)
            {
                sentences.Add(remainder);
            }
        }

        // If split produced nothing but text exists, return as one block
        if (sentences.Count == 0 && text.Trim().Length > 0)
        {
            sentences.Add(text.Trim());
        }

        return [.. sentences];
    }

    /// <summary>
    /// The lookbehind keeps the punctuation with its sentence and consumes only the whitespace that
    /// follows it.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?])\s+", RegexOptions.Compiled)]
    private static partial Regex SentenceEndPattern();

    public ValueTask DisposeAsync() { StopPlayback(); return ValueTask.CompletedTask; }
}
