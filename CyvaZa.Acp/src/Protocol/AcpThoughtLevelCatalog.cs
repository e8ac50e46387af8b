using CyvaZa.Core.Providers;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Provides a <c>thought-level</c> configOption for clients to select thinking budget.
/// Values are user-facing names mapped internally to token budgets.
/// </summary>
public static class AcpThoughtLevelCatalog
{
    public const string ThoughtLevelOptionId = "thought-level";

    /// <summary>
    /// Only these four names are valid; ToBudgetTokens maps any other string, including case
    /// variants like "High", to 0.
    /// </summary>
    public const string Off = "off";
    public const string Low = "low";
    public const string Medium = "medium";
    public const string High = "high";

    /// <summary>
    /// The token counts in these descriptions mirror ToBudgetTokens and should be changed together
    /// with it.
    /// </summary>
    private static readonly SessionConfigOptionValue[] Options =
    {
        new(Off, "Off", "No extended thinking — fastest responses."),
        new(Low, "Low", "Brief reasoning (~4K tokens)."),
        new(Medium, "Medium", "Moderate reasoning (~16K tokens)."),
        new(High, "High", "Deep reasoning (~64K tokens)."),
    };

    /// <summary>Map a level name to a token budget.</summary>
    public static int ToBudgetTokens(string level) => level switch
    {
        Low => 4096,
        Medium => 16384,
        High => 65536,
        _ => 0,
    };

    /// <summary>Map a token budget back to the lowest level whose budget covers it.</summary>
    public static string FromBudgetTokens(int budget) => budget switch
    {
        <= 0 => Off,
        <= 4096 => Low,
        <= 16384 => Medium,
        _ => High,
    };

    /// <summary>True when <paramref name="level"/> is one of the known thought-level values.</summary>
    public static bool IsValidLevel(string level)
        => level is Off or Low or Medium or High;

    /// <summary>Build a <c>thought-level</c> configOption with the given current selection.</summary>
    public static SessionConfigOption BuildConfigOption(string current_level)
    {
        // CurrentValue is passed through unchecked; call IsValidLevel first, or the client may get
        // a selection that matches no option.
        return new SessionConfigOption(
            Type: "select",
            Id: ThoughtLevelOptionId,
            Name: "Thinking depth",
            CurrentValue: current_level,
            Options: Options,
            Category: "thought_level",
            Description: "Controls how much reasoning the model does before answering.");
    }

    /// <summary>Whether the given model supports thinking and should show this option.</summary>
    public static bool ShouldAdvertise(string? model_id)
        => ModelCapabilities.ModelSupportsThinking(model_id, null);
}
