namespace NorraTia.Application.Telemetry;

/// <summary>Per-actor monthly driver-usage signal.</summary>
public readonly record struct DriverUsageMonthlyRollup(
    bool WasConfigured,
    bool WasUsed,
    long TotalMessages,
    int TotalMinutes);

/// <summary>
/// Computes the per-actor driver-usage flags for one month from usage counts and
/// driver configuration events.
/// </summary>
public static class DriverUsageMonthlyCalculator
{
    public const string ConfiguredKind = "configured";

    /// <remarks>
    /// A month counts as configured when a "configured" event falls inside it, or when the
    /// latest configuration event before the month end is "configured". It counts as used
    /// when there are usage events together with at least one connect or message.
    /// </remarks>
    public static DriverUsageMonthlyRollup Compute(
        string yearMonth,
        int usageEventCount,
        int totalConnectCount,
        long totalMessages,
        int totalMinutes,
        IReadOnlyList<(DateTime Timestamp, string Kind)> configEvents)
    {
        ArgumentNullException.ThrowIfNull(configEvents);
        var (monthStart, monthEnd) = ParseMonth(yearMonth);

        var wasUsed = usageEventCount > 0 && (totalConnectCount > 0 || totalMessages > 0);

        // The end bound is exclusive, so an event exactly at the next month's midnight belongs to
        // that month. DateTime comparison ignores Kind, so timestamps are assumed to be UTC.
        var configuredInMonth = configEvents.Any(e =>
            e.Timestamp >= monthStart && e.Timestamp < monthEnd && e.Kind == ConfiguredKind);

        // With no events before month end, LastOrDefault yields a default tuple whose Kind is
        // null, so the month is not in effect. OrderBy is stable, so events sharing a timestamp
        // keep list order and the later one in the list wins.
        var configuredInEffect = configEvents
            .Where(e => e.Timestamp < monthEnd)
            .OrderBy(e => e.Timestamp)
            .LastOrDefault().Kind == ConfiguredKind;

        return new DriverUsageMonthlyRollup(
            configuredInMonth | configuredInEffect,
            wasUsed,
            Math.Max(0L, totalMessages),
            Math.Max(0, totalMinutes));
    }

    public static (DateTime Start, DateTime End) ParseMonth(string yearMonth)
    {
        if (string.IsNullOrWhiteSpace(yearMonth)
            || yearMonth.Length != 7
            || !int.TryParse(yearMonth.AsSpan(0, 4), out var year)
            || yearMonth[4] != '-'
            || !int.TryParse(yearMonth.AsSpan(5, 2), out var month)
            || month < 1
            || month > 12)
        {
            throw new ArgumentException("yearMonth must be in YYYY-MM format (e.g. 2026-05)", nameof(yearMonth));
        }

        // For example, "2026-05" gives 2026-05-01 to 2026-06-01 UTC. Year 0, or 9999-12 in
        // AddMonths, throws ArgumentOutOfRangeException rather than ArgumentException.
        var start = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        return (start, start.AddMonths(1));
    }
}
