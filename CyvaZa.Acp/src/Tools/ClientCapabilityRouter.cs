/*
 * Builds a new tool registry from an existing one. Each tool whose name matches, and whose client
 * capability is advertised, is swapped for an IDE-backed wrapper holding the original tool, the
 * server and an optional logger. Every other tool is carried over as is.
 */
using CyvaZa.Acp.Protocol;
using CyvaZa.Acp.Server;
using CyvaZa.Core.Tools;
using Microsoft.Extensions.Logging;

namespace CyvaZa.Acp.Tools;

public static class ClientCapabilityRouter
{
    public static ToolRegistry WrapWithIdeTools(
        ToolRegistry base_registry,
        AcpServer server,
        AcpCapabilities capabilities,
        ILoggerFactory? logger_factory = null)
    {
        // Results go into a new registry, so base_registry itself is not changed here.
        var registry = new ToolRegistry();

        foreach (var tool in base_registry.GetAllTools())
        {
            // Matching uses the exact descriptor name. For example, a client with fs write but no
            // fs read gets wrapped Write and Edit tools, while Read stays local.
            ITool wrapped = tool.Descriptor.Name switch
            {
                "Read" when capabilities.HasFsRead() =>
                    new IdeReadTool(tool, server, logger_factory?.CreateLogger<IdeReadTool>()),
                "Write" when capabilities.HasFsWrite() =>
                    new IdeWriteTool(tool, server, logger_factory?.CreateLogger<IdeWriteTool>()),
                // Edit, ApplyPatch, NotebookEdit, and RenameReplace all write
                // to disk, so any client advertising fs.writeTextFile needs the
                // IDE mirror — otherwise the IDE's buffer keeps showing the
                // stale contents.
                "Edit" or "ApplyPatch" or "NotebookEdit" or "RenameReplace" when capabilities.HasFsWrite() =>
                    new IdeEditTool(tool, server, logger_factory?.CreateLogger<IdeEditTool>()),
                "Bash" when capabilities.HasTerminal() =>
                    new IdeBashTool(tool, server, logger_factory?.CreateLogger<IdeBashTool>()),
                _ => tool
            };

            // Each tool, wrapped or not, is registered once, in the order GetAllTools yields them.
            registry.Register(wrapped);
        }

        return registry;
    }
}
