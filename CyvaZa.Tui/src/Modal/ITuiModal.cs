using System.Threading.Channels;
using CyvaZa.Tui.Rendering;

namespace CyvaZa.Tui.Modal;

/// <summary>
/// A scrollback modal: paints through the context's sink and reads the keys
/// <see cref="ModalCoordinator"/> routes to it until it returns its result.
/// </summary>
public interface ITuiModal<TResult>
{
    /// <summary>Shown as the input focus and the status bar's left side while open.</summary>
    string Title { get; }

    Task<TResult> ShowAsync(IModalContext ctx, CancellationToken ct);
}

/// <summary>
/// What a running scrollback modal is given: the sink to paint on, its own key channel, and a way
/// to push a child modal that takes the keys until it returns.
/// </summary>
public interface IModalContext
{
    IScrollbackSink Sink { get; }
    ChannelReader<ConsoleKeyInfo> Keys { get; }

    Task<TResult> PushAsync<TResult>(ITuiModal<TResult> child, CancellationToken ct);
}
