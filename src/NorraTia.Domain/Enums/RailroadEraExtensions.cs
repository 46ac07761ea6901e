using System;

namespace NorraTia.Domain.Enums;

/// <summary>
/// Extension methods for <see cref="RailroadEra"/> expressing each period as
/// a year range.
///
/// EraTo = null means "open-ended".
/// </summary>
public static class RailroadEraExtensions
{
    /// <summary>
    /// Returns the inclusive [EraFrom, EraTo] year range for an era. EraTo is
    /// null for open-ended eras (Current = 2025+).
    /// </summary>
    public static (int From, int? To) GetYearRange(this RailroadEra era) => era switch
    {
        RailroadEra.EarlySteam  => (1830, 1900),
        RailroadEra.LateSteam   => (1900, 1950),
        RailroadEra.Transition  => (1950, 1970),
        RailroadEra.Modern      => (1970, 2025),
        RailroadEra.Current     => (2025, null),
        _ => throw new ArgumentOutOfRangeException(nameof(era), era, "Unknown RailroadEra value.")
    };

    /// <summary>
    /// Renders the era as a display label, e.g. "1830-1900" or
    /// "2025+" for open-ended Current.
    /// </summary>
    public static string GetYearRangeLabel(this RailroadEra era, string separator = "-")
    {
        // When the upper year is null, the separator goes unused. For example, Modern gives
        // "1970-2025" and Current gives "2025+".
        var (from, to) = era.GetYearRange();
        return to is { } end
            ? $"{from}{separator}{end}"
            : $"{from}+";
    }
}
