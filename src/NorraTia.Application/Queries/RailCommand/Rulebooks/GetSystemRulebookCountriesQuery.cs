using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Rulebooks;

/// <summary>
/// Returns the list of countries that have at least one Active system rulebook variant.
/// Used by the RailCommand rulebook management page's Platform tab to drive the left-rail
/// country list. Countries are returned alphabetically by display name (ordinal).
/// </summary>
public record GetSystemRulebookCountriesQuery : IQuery<IReadOnlyList<SystemRulebookCountryDto>>;

/// <summary>
/// Project a system rulebook citation onto its country ISO code. Pattern:
/// <c>RSP-RC-OR-{ISO}[-{FLAVOR}]</c>. Three-letter country codes (USA, CAN, GBR, etc.) and
/// overlay types (PTC, ETCS, KAVACH, ATC-ATSP, ATP-AU) are distinguished by the segments
/// that follow.
/// </summary>
internal static class RulebookCitationParser
{
    /// <summary>
    /// Matched case-insensitively, so "rsp-rc-or-usa" strips the same way; any text after this
    /// prefix is split on hyphens.
    /// </summary>
    private const string Prefix = "RSP-RC-OR-";

    /// <summary>
    /// Hand-maintained list of known ISO 3166-1 alpha-3 country codes that appear as system
    /// rulebook citation prefixes. If a new country's seed lands ahead of this list, add the
    /// code here.
    /// </summary>
    private static readonly HashSet<string> KnownCountries = new(StringComparer.OrdinalIgnoreCase)
    {
        "USA", "CAN", "MEX", "GBR", "DEU", "FRA", "ITA", "ESP", "NLD", "CHE",
        "AUT", "NOR", "SWE", "POL", "JPN", "CHN", "IND", "AUS", "BRA", "RUS", "ZAF", "KOR"
    };

    /// <summary>Overlay types (cross-jurisdictional) that should NOT be treated as a country.</summary>
    private static readonly HashSet<string> OverlayTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "PTC", "ETCS", "KAVACH", "ATC-ATSP", "ATP-AU", "CTCS", "CBTC"
    };

    /// <summary>
    /// Attempt to parse a citation into <c>(CountryIso, Flavor)</c>. Returns false when the
    /// citation doesn't start with the system prefix or when the segments don't match a known
    /// country. The flavor defaults to <c>"National"</c> when the citation has no fourth
    /// segment.
    /// </summary>
    public static bool TryParseCountryVariant(
        string? citation,
        [NotNullWhen(true)] out string? countryIso,
        [NotNullWhen(true)] out string? flavor)
    {
        countryIso = null;
        flavor = null;

        var stripped = StripPrefixAndVersion(citation);
        if (stripped is null) return false;

        var parts = stripped.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;

        var first = parts[0];
        // The overlay check runs before the country check so an overlay citation never counts as a
        // country, even if an overlay code were ever added to the country set.
        if (OverlayTypes.Contains(first)) return false;
        if (!KnownCountries.Contains(first)) return false;

        // Returns the uppercase form so callers grouping on the ISO code see one key per country;
        // "usa" and "USA" both give "USA".
        countryIso = first.ToUpperInvariant();
        // Everything after the country code is rejoined as the flavor, so "USA-Western-Legacy"
        // gives the flavor "Western-Legacy", and "USA" alone gives "National".
        flavor = parts.Length == 1
            ? "National"
            : string.Join('-', parts.Skip(1));
        return true;
    }

    /// <summary>
    /// Attempt to parse a citation into an overlay type (PTC, ETCS, KAVACH, ATC-ATSP,
    /// ATP-AU). Returns false when the citation isn't an overlay.
    /// </summary>
    public static bool TryParseOverlay(string? citation, [NotNullWhen(true)] out string? overlayType)
    {
        overlayType = null;

        var stripped = StripPrefixAndVersion(citation);
        if (stripped is null) return false;

        // Overlay types can themselves contain a hyphen (ATC-ATSP, ATP-AU).
        var parts = stripped.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;

        // Try to match two-segment overlay types first (ATC-ATSP, ATP-AU).
        if (parts.Length >= 2)
        {
            // Two-segment overlays are checked before single-segment ones; "ATC-ATSP" would
            // otherwise fail, because "ATC" alone is not in the set.
            var twoSeg = $"{parts[0]}-{parts[1]}";
            if (OverlayTypes.Contains(twoSeg))
            {
                overlayType = twoSeg.ToUpperInvariant();
                return true;
            }
        }

        // Single-segment overlay types (PTC, ETCS, KAVACH).
        if (OverlayTypes.Contains(parts[0]))
        {
            overlayType = parts[0].ToUpperInvariant();
            return true;
        }

        // A country citation such as "USA-Western" ends here, so one citation never parses as both
        // an overlay and a country.
        return false;
    }

    private static string? StripPrefixAndVersion(string? citation)
    {
        // Null, empty and whitespace-only citations all return null, which makes both parse
        // methods return false.
        if (string.IsNullOrWhiteSpace(citation)) return null;

        var trimmed = citation.Trim();
        if (!trimmed.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;

        var afterPrefix = trimmed[Prefix.Length..];

        // Drop the trailing version (e.g., " v1.0"). Versions are space-separated by
        // convention in the seeded citations.
        var spaceIdx = afterPrefix.IndexOf(' ');
        // Only the first space matters. "USA-Western v1.0" becomes "USA-Western", while a citation
        // with no space is kept whole.
        if (spaceIdx >= 0) afterPrefix = afterPrefix[..spaceIdx];

        return afterPrefix;
    }
}
