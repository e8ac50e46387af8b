/*
 * Keeps the client's capabilities from the last SetClientCapabilities call and reports whether
 * file reading, file writing or a terminal is offered; each check is false until capabilities are
 * set.
 */
namespace CyvaZa.Acp.Protocol;

public sealed class AcpCapabilities
{
    private ClientCapabilities? _clientCapabilities;

    public void SetClientCapabilities(ClientCapabilities capabilities)
    {
        _clientCapabilities = capabilities;
    }

    public bool HasFsRead()
    {
        // A missing Fs object or an unset flag also counts as unsupported.
        return _clientCapabilities?.Fs?.ReadTextFile == true;
    }

    public bool HasFsWrite()
    {
        return _clientCapabilities?.Fs?.WriteTextFile == true;
    }

    public bool HasTerminal()
    {
        return _clientCapabilities?.Terminal == true;
    }
}
