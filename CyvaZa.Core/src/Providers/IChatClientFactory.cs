using Microsoft.Extensions.AI;

namespace CyvaZa.Core.Providers;

/// <summary>
/// Opens per-request-correct IChatClients keyed by settings/env state.
/// Implementations track ownership of the produced IChatClient so that
/// <see cref="IChatClientFactory.DisposeClient"/> can clean up anything
/// the factory itself opened (stdio bridge children, transient HTTP
/// transport, etc.).
/// </summary>
public interface IChatClientFactory
{
    /// <summary>Opens an IChatClient for the given <c>provider/model</c> id.</summary>
    IChatClient Create(string model_id);

    /// <summary>
    /// Disposes an IChatClient previously returned by <see cref="Create"/>.
    /// Called on session switch / process shutdown; idempotent so callers
    /// can dispose without first checking ownership.
    /// </summary>
    public void DisposeClient(IChatClient client);
}
