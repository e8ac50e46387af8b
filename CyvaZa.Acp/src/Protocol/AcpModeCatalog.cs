using System;
using System.Linq;
using CyvaZa.Core.Permissions;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Bridges between ACP's string-based mode ids and the agent's <see cref="PermissionMode"/>
/// enum. Also produces the config-option payload for the permission mode.
/// </summary>
public static class AcpModeCatalog
{
    /// <summary>
    /// These ids go over the wire as the session mode ids, so renaming one breaks clients that
    /// stored the old value.
    /// </summary>
    public const string Default = "default";
    public const string AcceptEdits = "accept_edits";
    public const string Plan = "plan";
    public const string Auto = "auto";

    /// <summary>Stable config-option id of the permission-mode selector.</summary>
    public const string ModeOptionId = "permission-mode";

    /// <summary>Order matches the enum values for any UI that renders a flat picker.</summary>
    public static readonly SessionModeInfo[] AvailableModes = new[]
    {
        new SessionModeInfo(Default,     "Default",      "Ask before mutating tools run."),
        new SessionModeInfo(AcceptEdits, "Accept edits", "Auto-allow Write/Edit; ask for everything else."),
        new SessionModeInfo(Plan,        "Plan",         "Read-only — mutating tools are disabled."),
        new SessionModeInfo(Auto,        "Auto",         "Allow all operations without prompting.")
    };

    /// <summary>
    /// Any enum value without an arm here reports as "default", so a new PermissionMode needs its
    /// own arm or the picker shows the wrong selection.
    /// </summary>
    public static string ToAcpId(PermissionMode mode) => mode switch
    {
        PermissionMode.Plan        => Plan,
        PermissionMode.AcceptEdits => AcceptEdits,
        PermissionMode.Auto        => Auto,
        _                          => Default
    };

    /// <summary>
    /// Returns null for null or unknown ids so callers can reject the request instead of silently
    /// falling back to Default; matching is case-sensitive.
    /// </summary>
    public static PermissionMode? FromAcpId(string? mode_id) => mode_id switch
    {
        Plan        => PermissionMode.Plan,
        AcceptEdits => PermissionMode.AcceptEdits,
        Auto        => PermissionMode.Auto,
        Default     => PermissionMode.Default,
        _           => null
    };

    /// <summary>
    /// Build the <c>mode</c> config option payload with the given mode as current selection.
    /// The option is marked <c>Category = "mode"</c>.
    /// </summary>
    public static SessionConfigOption BuildModeConfigOption(PermissionMode current_mode)
    {
        // Projected from AvailableModes so the config option and the mode list can't drift apart.
        var values = AvailableModes
            .Select(m => new SessionConfigOptionValue(m.Id, m.Name, m.Description))
            .ToArray();
        return new SessionConfigOption(
            Type: "select",
            Id: ModeOptionId,
            Name: "Permission mode",
            CurrentValue: ToAcpId(current_mode),
            Options: values,
            Category: "mode",
            Description: "Controls when the agent asks before mutating tools run.");
    }
}
