using System.Text.RegularExpressions;

namespace NorraTia.Application.Services.Vision;

/// <summary>
/// Parses build-date strings emitted by the vision prompt
/// (<c>MM-YY</c>, <c>YYYY</c>, plus surrounding text such as <c>"07-27 (restored 2019)"</c>)
/// into a calendar-correct <see cref="BuildDateResult"/>.
///
/// <para>
/// <c>2-56</c> must mean <b>February 1956</b>, not 2056.
/// </para>
/// <para>
/// Possible <see cref="BuildDateResult.Date"/>-and-<see cref="BuildDateResult.Year"/> outputs:
/// <list type="bullet">
/// <item><description><c>(null, null)</c> — input was null, empty, or unparseable.</description></item>
/// <item><description><c>(yearStart(Year), Year)</c> — only a 4-digit year was found.</description></item>
/// <item><description><c>(firstDayOfMonth(YY+1900 or YY+2000), YY+1900 or YY+2000)</c> — MM-YY matched.</description></item>
/// </list>
/// </para>
/// </summary>
public static partial class BuildDateParser
{
    /// <summary>MM must be 1-12 (positive integer); YY is captured as-is.</summary>
    [GeneratedRegex(@"(?:^|\s)(?:\w+\s+)?(\d{1,2})-(\d{2})(?:\s|$)", RegexOptions.IgnoreCase)]
    private static partial Regex MonthYearPattern();

    /// <summary>1800-2199: covers every realistic railcar build year plus headroom for "future" preallocs.</summary>
    [GeneratedRegex(@"\b(1[89]\d{2}|20\d{2}|21\d{2})\b")]
    private static partial Regex FourDigitYearPattern();

    /// <summary>
    /// MM-YY is tried before any four-digit year, so in "07-27 (restored 2019)" the 2019 is never
    /// used. Raw always echoes the input, even when Date and Year are null.
    /// </summary>
    public static BuildDateResult Parse(string? input)
    {
        if (input is null)
        {
            return new BuildDateResult(null, null, input);
        }

        // A whitespace-only string still yields nulls, but Raw keeps that whitespace.
        if (string.IsNullOrWhiteSpace(input))
        {
            return new BuildDateResult(null, null, input);
        }

        // First: full MM-YY (month-year) match. Calendar-correct interpretation.
        var monthYearMatch = MonthYearPattern().Match(input);
        // The month range check keeps DateOnly from throwing. A match like "13-56" falls through
        // to the four-digit year search instead.
        if (monthYearMatch.Success &&
            int.TryParse(monthYearMatch.Groups[1].Value, out var month) &&
            int.TryParse(monthYearMatch.Groups[2].Value, out var yearTwo) &&
            month is >= 1 and <= 12)
        {
            // "2-56" gives 56 > 30, so 1956-02-01. "07-27" gives 27 <= 30, so 2027-07-01.
            var fullYear = Expand2DigitYear(yearTwo);
            return new BuildDateResult(new DateOnly(fullYear, month, 1), fullYear, input);
        }

        // Fallback: any 4-digit year (1800-2199), full Jan 1 of that year.
        var yearMatch = FourDigitYearPattern().Match(input);
        // Only the first four-digit year in the input counts.
        if (yearMatch.Success &&
            int.TryParse(yearMatch.Groups[1].Value, out var fourDigit))
        {
            return new BuildDateResult(new DateOnly(fourDigit, 1, 1), fourDigit, input);
        }

        return new BuildDateResult(null, null, input);
    }

    /// <summary>
    /// Two-digit year pivot, railcar-domain: YY 0-30 → 2000s, 31-99 → 1900s.
    /// </summary>
    private static int Expand2DigitYear(int yy) =>
        yy <= 30 ? 2000 + yy : 1900 + yy;
}

/// <summary>
/// Typed return from <see cref="BuildDateParser.Parse"/>.
/// Immutable record struct; null fields signal "could not parse".
/// </summary>
public readonly record struct BuildDateResult(DateOnly? Date, int? Year, string? Raw);
