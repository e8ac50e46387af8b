using System.Text.Json;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Project a tool name to the ACP tool kind the agent advertises in <c>tool_call</c>
/// notifications. Clients use this to pick an icon and grouping.
/// </summary>
public static class AcpToolKindMap
{
    /// <summary>Default mapping by canonical tool name. Tools that don't match fall
    /// through to <c>"other"</c>.</summary>
    public static string ForToolName(string tool_name) => tool_name switch
    {
        "Read"                                       => "read",
        "Glob" or "Grep" or "LS" or "WebSearch"      => "search",
        "Edit" or "Write" or "ApplyPatch" or "NotebookEdit" => "edit",
        "RenameReplace"                              => "move",
        "Bash"                                       => "execute",
        "WebFetch"                                   => "fetch",
        "Agent" or "ExitPlanMode" or "EnterPlanMode" => "think",
        _                                            => "other",
    };
}
