/*
 * Contract for reading a file's text as a string for a given session and path, with cancellation.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Client-hosted file access.
/// </summary>
public interface IFileFetcher
{
    Task<string> ReadAsync(string session_id, string path, CancellationToken cancellation_token);
}
