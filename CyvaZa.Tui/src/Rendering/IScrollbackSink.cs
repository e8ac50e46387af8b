using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Where rendered output goes. Committed lines land in scrollback for good; the toast and the
/// ephemeral band are overlays that each sink can redraw in place, so a live region and plain
/// ANSI output serve the same renderers.
/// </summary>
public interface IScrollbackSink
{
    void MarkupLine(string markup);
    void WriteLine();
    void Write(IRenderable renderable);

    /// <summary>
    /// Groups writes that belong together; the scope ends the group on dispose.
    /// </summary>
    IDisposable BeginBatch();

    /// <summary>
    /// Replaces the ephemeral band (modal panels, progress) without committing it to scrollback.
    /// </summary>
    void WriteEphemeral(IRenderable renderable);
    void ClearEphemeral();

    /// <summary>
    /// Replaces the toast drawn above the ephemeral band; notifications expire it by clearing.
    /// </summary>
    void WriteToast(IRenderable toast);
    void ClearToast();
}
