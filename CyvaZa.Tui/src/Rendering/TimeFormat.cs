namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Format an elapsed duration for display in turn summaries and per-tool
/// timing chips. Sub-second values keep ms granularity; values under a minute
/// are shown in seconds; longer values are shown as minutes+seconds with
/// zero-padded seconds.
/// </summary>
internal static class TimeFormat
{
    public static string Elapsed(TimeSpan elapsed)
    {
        // Thresholds: 0.4s gives "400ms", 12.34s gives "12.3s", 125s gives "2m05s". Output uses
        // the current culture's decimal separator.
        if (elapsed.TotalSeconds < 1.0)
            return $"{elapsed.TotalMilliseconds:F0}ms";
        if (elapsed.TotalMinutes < 1.0)
            return $"{elapsed.TotalSeconds:F1}s";
        // Casting TotalMinutes truncates, so 90 minutes shows as "90m00s" rather than rolling into
        // hours.
        return $"{(int)elapsed.TotalMinutes}m{elapsed.Seconds:00}s";
    }
}
