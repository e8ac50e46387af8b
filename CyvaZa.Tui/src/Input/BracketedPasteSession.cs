/*
 * Turns the terminal's bracketed-paste mode on for the session's lifetime and off again on
 * Dispose.
 */
using System;
using System.IO;

namespace CyvaZa.Tui.Input;

public sealed class BracketedPasteSession : IDisposable
{
    public const string EnableSequence = "\u001b[?2004h";
    public const string DisableSequence = "\u001b[?2004l";

    private bool _disposed;

    private BracketedPasteSession()
    {
        // Disabling first resets any mode left on before enabling it.
        WriteSafely(DisableSequence);
        WriteSafely(EnableSequence);
    }

    public static BracketedPasteSession Enable()
    {
        return new BracketedPasteSession();
    }

    public static void DisableNow()
    {
        WriteSafely(DisableSequence);
    }

    public void Dispose()
    {
        // Dispose is idempotent; only the first call writes the disable sequence.
        if (_disposed) return;
        _disposed = true;
        WriteSafely(DisableSequence);
    }

    private static void WriteSafely(string sequence)
    {
        // An IOException from a closed or redirected output is ignored.
        try
        {
            Console.Out.Write(sequence);
            Console.Out.Flush();
        }
        catch (IOException) { }
    }
}
