using System;
using System.IO;
using System.IO.Pipelines;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;
using CyvaZa.Core.Config;

namespace CyvaZa.Voice.Tts;

/// <summary>
/// Wraps Piper TTS as a subprocess. Streams: piper stdout → resolved play binary stdin.
/// </summary>
internal sealed class PiperSynthesizer
{
    private static readonly string[] VoiceSearchPaths =
    [
        ConfigPaths.PiperModelsDir,
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "share", "piper-voices"),
    ];

    internal async Task SynthesizeAndPlayAsync(
        string text,
        string voice_model,
        int sample_rate,
        CancellationToken ct)
    {
        var piper_binary = ProcessHelper.ResolveBinary("piper");
        ProcessHelper.EnsureVoiceToolsInstalled("piper");

        var voice_path = ResolveVoicePath(voice_model);

        // On Linux, the SoX suite provides the 'play' command.
        var play_bin = ProcessHelper.ResolveBinary("play");

        // ResolveBinary hands back the bare name when it finds no path, so an unchanged "play"
        // means the lookup failed and a play binary next to sox is tried instead.
        if (play_bin == "play")
        {
            // Fallback: check if sox binary at the same bin directory can be called with 'play'
            var sox_bin = ProcessHelper.ResolveBinary("sox");
            if (sox_bin != "sox")
            {
                var sox_dir = Path.GetDirectoryName(sox_bin)!;
                var play_in_sox_dir = Path.Combine(sox_dir, "play");
                if (File.Exists(play_in_sox_dir))
                {
                    play_bin = play_in_sox_dir;
                }
                else
                {
                    // Still the bare name, so the install check below reports play as missing.
                    play_bin = "play";
                }
            }
        }

        ProcessHelper.EnsureVoiceToolsInstalled("play");

        var piper_out = Cli.Wrap(piper_binary)
            .WithArguments(["--model", voice_path, "--output_raw"])
            .WithValidation(CommandResultValidation.None)
            // piper logs to stderr; CliWrap closes an unread stderr, and the first log line would
            // then end piper (broken pipe) before it writes any audio.
            .WithStandardErrorPipe(PipeTarget.ToDelegate(line => VoiceLog.Write("Piper.stderr", line)));

        // The arguments must match piper's --output_raw stream: headerless 16-bit signed mono at
        // the voice's sample rate, read from stdin ("-").
        var play_in = Cli.Wrap(play_bin)
            .WithArguments([
                "-t", "raw",
                "-r", sample_rate.ToString(),
                "-e", "signed",
                "-b", "16",
                "-c", "1",
                "-"])
            .WithValidation(CommandResultValidation.None);

        // The pipe connects the two processes in memory, so play can start before piper finishes.
        var bridge = new Pipe();

        // The writer is completed whether piper succeeds, fails or is cancelled; without it play's
        // stdin would never reach end of stream and play_task would hang.
        var piper_task = piper_out
            .WithStandardInputPipe(PipeSource.FromString(text))
            .WithStandardOutputPipe(PipeTarget.ToStream(bridge.Writer.AsStream()))
            .ExecuteAsync(ct).Task.ContinueWith(
                t => { bridge.Writer.Complete(); t.GetAwaiter().GetResult(); },
                TaskScheduler.Default);

        // Likewise the reader is completed once play ends, even early (no audio device): piper's
        // further audio is then dropped instead of filling the pipe and holding piper_task forever.
        var play_task = play_in
            .WithStandardInputPipe(PipeSource.FromStream(bridge.Reader.AsStream()))
            .ExecuteAsync(ct).Task.ContinueWith(
                t => { bridge.Reader.Complete(); t.GetAwaiter().GetResult(); },
                TaskScheduler.Default);

        // Both tasks are awaited, so a cancellation or failure in either one surfaces to the
        // caller.
        await Task.WhenAll(piper_task, play_task);
    }

    /// <summary>
    /// A rooted path to an existing file is used as is; any other value is tried as a name under
    /// each search directory in order, and the first match wins.
    /// </summary>
    private static string ResolveVoicePath(string voice_model)
    {
        if (Path.IsPathRooted(voice_model) && File.Exists(voice_model))
        {
            return voice_model;
        }

        foreach (var dir in VoiceSearchPaths)
        {
            var candidate = Path.Combine(dir, voice_model);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // The message lists every path that was tried, so a missing model can be placed by hand.
        throw new VoiceException(
            $"Piper voice model '{voice_model}' not found. Searched:\n" +
            string.Join("\n", VoiceSearchPaths.Select(p => $"  {p}/{voice_model}")) +
            "\n\nRun: cyvaza --setup-voice");
    }
}
