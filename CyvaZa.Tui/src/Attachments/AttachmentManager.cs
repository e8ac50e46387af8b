using CyvaZa.Core.Providers;
using CyvaZa.Tui.Clipboard;
using CyvaZa.Tui.Rendering;
using Microsoft.Extensions.AI;

namespace CyvaZa.Tui.Attachments;

/// <summary>
/// Asks the host for a redraw. Attachments change off the input thread (clipboard grab), and the
/// live display only repaints when told, so the status bar's 📎 count would otherwise lag.
/// </summary>
public interface IAttachmentRefreshSink
{
    void RequestRefresh();
}

/// <summary>An image waiting to go out with the next user message.</summary>
public sealed record PendingAttachment(byte[] Bytes, string MediaType, string DisplayName);

/// <summary>
/// Holds the images queued for the next prompt, from /attach, Ctrl+G (clipboard), dragged paths
/// and @image mentions, and turns them into the user message when it is sent. The bytes are read
/// at queue time, so a file changed or deleted before sending does not change what goes out.
/// </summary>
public sealed class AttachmentManager
{
    private readonly IClipboardImageReader _clipboard_reader;
    private readonly ChatRenderer _renderer;
    private readonly IAttachmentRefreshSink _refresh_sink;
    private readonly Func<string> _working_directory_fn;
    private readonly List<PendingAttachment> _pending = new();
    private readonly object _lock = new();
    /// <summary>
    /// Follows the holder after a /model switch, so the no-vision warning names the live model.
    /// </summary>
    private volatile string _model;
    private int _clipboard_count;
    private IChatClientHolder? _watched_holder;
    private Action<IChatClient, string>? _holder_handler;

    public AttachmentManager(
        IClipboardImageReader clipboard_reader,
        ChatRenderer renderer,
        IAttachmentRefreshSink refresh_sink,
        string model,
        Func<string> working_directory_fn)
    {
        _clipboard_reader = clipboard_reader;
        _renderer = renderer;
        _refresh_sink = refresh_sink;
        _model = model;
        _working_directory_fn = working_directory_fn;
    }

    public int PendingCount
    {
        get { lock (_lock) return _pending.Count; }
    }

    public void WatchHolder(IChatClientHolder holder)
    {
        // Detach first so a second call never leaves two handlers attached.
        UnwatchHolder();
        _holder_handler = (_, model_id) => _model = model_id;
        _watched_holder = holder;
        holder.Changed += _holder_handler;
    }

    public void UnwatchHolder()
    {
        if (_watched_holder is not null && _holder_handler is not null)
            _watched_holder.Changed -= _holder_handler;
        _watched_holder = null;
        _holder_handler = null;
    }

    /// <summary>
    /// /attach: the path may be absolute, "~/"-prefixed or relative to the working directory, and
    /// may contain spaces since the whole argument is one path.
    /// </summary>
    public void AttachFromPath(string path)
    {
        string expanded = path.StartsWith("~/", StringComparison.Ordinal)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..])
            : path;
        // Combine returns a rooted second part unchanged, so absolute paths skip the directory.
        string full = Path.GetFullPath(Path.Combine(_working_directory_fn(), expanded));
        if (!File.Exists(full))
        {
            _renderer.WriteErrorMessage($"  File not found: {path}");
            return;
        }
        if (!AttachmentPathDetector.TryGetImageMediaType(full, out string? media_type, out bool is_heic) || media_type is null)
        {
            _renderer.WriteErrorMessage($"  Not an image: {Path.GetFileName(full)} (png, jpg, gif, webp, bmp).");
            return;
        }
        if (is_heic)
        {
            _renderer.WriteSystemMessage($"  HEIC not supported: {Path.GetFileName(full)} — convert to PNG before attaching.");
            return;
        }
        if (QueueFile(full, media_type, Path.GetFileName(full)))
            ReportQueued(Path.GetFileName(full));
    }

    /// <summary>
    /// Ctrl+G: runs off the input thread, so every outcome is reported through the renderer.
    /// </summary>
    public async Task GrabClipboardImageAsync()
    {
        ClipboardImage? image;
        try
        {
            image = await _clipboard_reader.TryReadImageAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _renderer.WriteErrorMessage($"  Clipboard read failed: {ex.Message}");
            _refresh_sink.RequestRefresh();
            return;
        }
        if (image is null)
        {
            _renderer.WriteSystemMessage("  No image on the clipboard.");
            _refresh_sink.RequestRefresh();
            return;
        }
        string name = $"clipboard-{Interlocked.Increment(ref _clipboard_count)}{ExtensionFor(image.MediaType)}";
        Add(new PendingAttachment(image.Bytes, image.MediaType, name));
        ReportQueued(name);
    }

    /// <summary>
    /// Queues an image found in the prompt text (a dragged path or an @mention). Quiet, because the
    /// send line lists what goes out; only a non-vision model gets a warning.
    /// </summary>
    public void QueueDetected(DetectedAttachment detected, bool vision)
    {
        string name = Path.GetFileName(detected.ResolvedPath);
        if (!QueueFile(detected.ResolvedPath, detected.MediaType, name))
            return;
        if (!vision)
            _renderer.WriteSystemMessage($"  {_model} does not take images; {name} is not sent.");
    }

    public void Clear()
    {
        int count;
        lock (_lock)
        {
            count = _pending.Count;
            _pending.Clear();
        }
        if (count > 0)
            _renderer.WriteSystemMessage($"  Cleared {count} pending attachment{(count == 1 ? "" : "s")}.");
        _refresh_sink.RequestRefresh();
    }

    /// <summary>Takes every pending attachment; they go out with one message only.</summary>
    public List<PendingAttachment> Drain()
    {
        List<PendingAttachment> taken;
        lock (_lock)
        {
            taken = new List<PendingAttachment>(_pending);
            _pending.Clear();
        }
        if (taken.Count > 0)
            _refresh_sink.RequestRefresh();
        return taken;
    }

    /// <summary>
    /// The text first, then one image part per attachment. A model without vision gets the text
    /// and a note naming the left-out images, so it does not answer as if it had seen them.
    /// </summary>
    public static ChatMessage BuildUserMessage(string text, List<PendingAttachment> attachments, bool vision)
    {
        var contents = new List<AIContent>();
        string note = !vision && attachments.Count > 0
            ? $"\n[images not sent, the model does not take images: {string.Join(", ", attachments.Select(a => a.DisplayName))}]"
            : "";
        string full_text = (text + note).Trim();
        if (full_text.Length > 0)
            contents.Add(new TextContent(full_text));
        if (vision)
        {
            foreach (PendingAttachment attachment in attachments)
                contents.Add(new DataContent(attachment.Bytes, attachment.MediaType) { Name = attachment.DisplayName });
        }
        return new ChatMessage(ChatRole.User, contents);
    }

    private bool QueueFile(string full_path, string media_type, string display_name)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(full_path);
        }
        catch (Exception ex)
        {
            _renderer.WriteErrorMessage($"  Could not read {display_name}: {ex.Message}");
            return false;
        }
        Add(new PendingAttachment(bytes, media_type, display_name));
        return true;
    }

    private void Add(PendingAttachment attachment)
    {
        lock (_lock) _pending.Add(attachment);
        _refresh_sink.RequestRefresh();
    }

    private void ReportQueued(string name)
    {
        string warning = ModelInfoResolver.Resolve(_model, _watched_holder?.CurrentModelInfo).SupportsVision == true
            ? ""
            : $" ({(_model.Length == 0 ? "no model" : _model)} does not take images)";
        _renderer.WriteSystemMessage($"  📎 {name} attached for the next message ({PendingCount} pending){warning}.");
        _refresh_sink.RequestRefresh();
    }

    private static string ExtensionFor(string media_type) => media_type switch
    {
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "image/webp" => ".webp",
        "image/bmp" => ".bmp",
        _ => ".png",
    };
}
