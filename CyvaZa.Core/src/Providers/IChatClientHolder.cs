using Microsoft.Extensions.AI;

namespace CyvaZa.Core.Providers;

/// <summary>
/// Ref-holder for the underlying <see cref="IChatClient"/>. Surfaces (CLI, ACP)
/// need to mutate the active client when the user switches sessions or
/// providers, but cannot rebuild the upstream tool/loop wrapping the client.
/// <see cref="FunctionInvokingChatClient"/> reads
/// <see cref="Microsoft.Extensions.AI.ChatOptions.Tools"/> per-call but the
/// inner terminal reads its constructor-injected reference, so the holder
/// solves the swap problem without reflection.
/// </summary>
public interface IChatClientHolder
{
    /// <summary>Current underlying client; reads pick up the latest <see cref="Set"/>.</summary>
    IChatClient Current { get; }

    /// <summary>The model id (
    /// <c>provider/model</c>
    /// ) used to open <see cref="Current"/>.</summary>
    string CurrentModel { get; }

    /// <summary>
    /// Metadata for <see cref="Current"/>, including auto-discovered
    /// context window and max output tokens from the provider's model
    /// catalog. Falls back to hardcoded defaults from
    /// <see cref="ModelInfoResolver.Resolve"/> when the catalog
    /// does not contain the model.
    /// </summary>
    ModelInfo? CurrentModelInfo { get; }

    /// <summary>Replaces the active client and its model id. Fires <see cref="Changed"/>.</summary>
    void Set(IChatClient client, string model_id, ModelInfo? model_info = null);

    /// <summary>Fires after <see cref="Set"/> installs a new client + model id.</summary>
    event Action<IChatClient, string>? Changed;
}
