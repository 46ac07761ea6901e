using System.Text.RegularExpressions;

namespace NorraTia.Application.Services.PrototypeResearch;

/// <summary>
/// Infers a locomotive's build-year range from modelStart / modelEnd or a free-form era hint.
/// Spec only contains modelStart/modelEnd or era — NOT buildDate or classEndDate, so all
/// results here are estimated and must be displayed as such.
/// </summary>
public static class BuildYearInference
{
    /// <summary>
    /// Display is null and IsInferred false when nothing could be estimated; otherwise both years
    /// are set.
    /// </summary>
    public readonly record struct Result(
        string? Display,
        bool    IsInferred,
        int?    StartYear,
        int?    EndYear);

    public static Result Infer(int? modelStart, int? modelEnd, string? era)
    {
        // Model years win over the era hint, even when an era is also supplied.
        if (modelStart.HasValue)
        {
            // A missing modelEnd collapses to a single year, e.g. modelStart 1957 gives
            // "≈1957–1957 (estimated)".
            var end = modelEnd ?? modelStart.Value;
            return new Result($"≈{modelStart}–{end} (estimated)", true, modelStart, end);
        }

        if (!string.IsNullOrWhiteSpace(era))
        {
            // Takes the first four-digit number followed by "s" anywhere in the hint, so "late
            // 1950s" yields 1950 and "1950" alone yields no match.
            var m = Regex.Match(era, @"(\d{4})s");
            if (m.Success && int.TryParse(m.Groups[1].Value, out var decade))
            {
                // A decade spans ten years, e.g. 1950 → 1950–1959.
                var end = decade + 9;
                return new Result($"≈{decade}–{end} (estimated)", true, decade, end);
            }
        }

        // Returned for null, blank or unmatched era text when modelStart is absent; modelEnd alone
        // is ignored.
        return new Result(null, false, null, null);
    }
}
