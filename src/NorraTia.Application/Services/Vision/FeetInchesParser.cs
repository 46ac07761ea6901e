using System;

namespace NorraTia.Application.Services.Vision;

/// <summary>
/// Extracts decimal feet from imperial bracket notation (<c>"W-I"</c>).
///
/// <para>Returns <see langword="null"/> for null / empty / unparseable input.
/// Returns the single numeric value as decimal feet when no dash is present
/// (e.g. <c>"17.5"</c> → <c>17.5</c>; <c>"0"</c> → <c>0</c>).</para>
///
/// <para>Rejects inch values outside <c>[0, 11]</c> (malformed prompts) and dash-format strings with
/// non-numeric tokens.</para>
/// </summary>
public static class FeetInchesParser
{
    public static double? ToFeet(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;

        var trimmed = input.Trim();

        // no dash → single numeric value, returned as-is in feet (e.g. "17.5" → 17.5).
        var dashIdx = trimmed.IndexOf('-');
        // Index 0 means a leading dash, so "-3" is parsed whole as -3 feet, not as feet-inches.
        if (dashIdx <= 0)
        {
            // The number is parsed using the current culture's format.
            if (double.TryParse(trimmed, out var direct))
            {
                return direct;
            }

            return null;
        }

        // dash-notation: split on first dash. A second dash leaves the inch part
        // unparseable, so user-typed "17-2-1" is rejected.
        var feetPart = trimmed[..dashIdx];
        var inchPart = trimmed[(dashIdx + 1)..];

        if (!int.TryParse(feetPart, out var feet))
        {
            return null;
        }

        if (!int.TryParse(inchPart, out var inches))
        {
            return null;
        }

        if (inches is < 0 or > 11)
        {
            return null;
        }

        // "17-6" gives 17 + 6/12 = 17.5 feet.
        return feet + (inches / 12.0);
    }
}
