using System.Text;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// Pure, side-effect-free license-governance rules for the loader suites: the persistable
/// allow-list and the hard exclusion deny-list (data-source map §3).
/// </summary>
/// <remarks>
/// EXCLUSION (reference-only, never persisted): share-alike (ODbL, CC-BY-SA / plain SA),
/// non-commercial (CC-BY-NC), proprietary (GADM, Comtrade full-scale, some MLIT).
/// PERSISTABLE (allow-list): public domain, CC0, CC-BY, attribute-only, government-open.
/// Deny-by-default: an unrecognized license is NEVER persistable until it is added to the
/// allow-list.
/// Ordering law: the EXCLUSION deny-list is evaluated BEFORE the allow-list — so a
/// proprietary/NC license merely PREFIXED by an allow-listed token still resolves to
/// exclusion rather than resolving to prefix-permissive.
/// Threading: stateless static; safe from any worker thread.
/// </remarks>
public static class LicenseCatalog
{
    /// <summary>
    /// Known license tokens in their NORMALIZED form (upper-case, spaces/underscores as a
    /// single dash) that route PERSISTABLE when present as the license's prefix. This set is
    /// consulted only after the <see cref="DeniedSubstrings"/> exclusion deny-list has
    /// cleared the token.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedPrefixes = new[]
    {
        "PUBLIC-DOMAIN",
        "PD",
        "US-GOV-PD",
        "CC0",
        "UNLICENSE",
        "CC-BY",
        "OGL-CANADA",
        "OGL-UK",
        "OGL-V3",
        "NLOD",
        "GODL-INDIA",
        "GODL",
        "LIBRE-USO-MX",
        "ETALAB",
        "LICENCE-OUVERTE",
        "COPERNICUS",
        "DATENLIZENZ-DE",
        "DL-DE-BY",
        "KOGL-TYPE-1"
    };

    /// <summary>
    /// Known share-alike / non-commercial / proprietary license markers that are ALWAYS
    /// reference-only, even when the license string is otherwise unrecognized. GADM and
    /// Comtrade are proprietary; ODbL / CC-BY-SA / CC-BY-NC are copyleft.
    /// </summary>
    public static readonly IReadOnlyList<string> DeniedSubstrings = new[]
    {
        "ODBL",
        "CC-BY-SA",
        "SHARE-ALIKE",
        "CC-BY-NC",
        "NON-COMMERCIAL",
        "NONCOMMERCIAL",
        "GADM",
        "COMTRADE",
        "ICPSR",
        "NHGIS",
        "PROPRIETARY",
        "ALL-RIGHTS-RESERVED",
        "CONFIDENTIAL",
        "MLIT-NON-COMMERCIAL",
    };

    /// <summary>
    /// Normalizes a license string into the comparison token: trims and upper-cases, folds
    /// any run of spaces / underscores / slashes into a single dash and drops trailing
    /// dashes. Null / empty / whitespace maps to the empty string.
    /// </summary>
    public static string Normalize(string? license)
    {
        if (string.IsNullOrWhiteSpace(license))
        {
            return string.Empty;
        }

        // Invariant upper-casing keeps the result independent of the current culture, so the
        // ordinal comparisons later give the same answer on every worker.
        string raw = license.Trim().ToUpperInvariant();

        // Fold any run of spaces / underscores / slashes into a single dash so
        // "CC BY 4.0" → "CC-BY-4.0" and "OGL/CANADA" → "OGL-CANADA".
        var builder = new StringBuilder(raw.Length);
        bool lastWasDash = false;
        foreach (char c in raw)
        {
            if (c is ' ' or '\t' or '_' or '/' or '\\')
            {
                // A separator at the very start is dropped. One directly after a literal '-' is
                // also dropped, so "CC - BY" becomes "CC-BY" and not "CC--BY".
                if (!lastWasDash && builder.Length > 0)
                {
                    builder.Append('-');
                    lastWasDash = true;
                }

                continue;
            }

            if (c == '-' && lastWasDash)
            {
                continue;
            }

            builder.Append(c);
            // A literal dash in the input counts as a separator for folding, so runs such as
            // "CC-_BY" collapse to a single dash.
            lastWasDash = c == '-';
        }

        // Only trailing dashes are trimmed. Leading ones cannot occur because a separator is never
        // appended while the builder is empty.
        return builder.ToString().TrimEnd('-');
    }

    /// <summary>
    /// True when a descriptor's license is persistable: the normalized token is NOT on the
    /// exclusion deny-list AND is on the allow-list. Null / empty licenses and unrecognized
    /// tokens are NOT persistable (deny-by-default).
    /// </summary>
    public static bool IsPersistable(string? license)
    {
        string token = Normalize(license);
        if (token.Length == 0)
        {
            return false;
        }

        // Exclusion wins — checked FIRST (BEFORE the allow-list).
        foreach (string deny in DeniedSubstrings)
        {
            // Containment is a substring match on the normalized token, so "CC-BY-SA-4.0" is
            // denied even though it also starts with the allowed "CC-BY".
            if (token.Contains(deny, StringComparison.Ordinal))
            {
                return false;
            }
        }

        foreach (string prefix in AllowedPrefixes)
        {
            // The prefix match is deliberately loose: "CC-BY-4.0" matches "CC-BY", and "PD" also
            // admits any token that begins with those two letters. That looseness is why the
            // deny-list has to run first.
            if (token.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Why a license is NOT persistable, or null when it is. The message names the matched
    /// exclusion token (or the unrecognized token) so the guard's exception is actionable.
    /// </summary>
    public static string? ExclusionReason(string? license)
    {
        string token = Normalize(license);
        if (token.Length == 0)
        {
            return "license is empty";
        }

        foreach (string deny in DeniedSubstrings)
        {
            if (token.Contains(deny, StringComparison.Ordinal))
            {
                return $"matches the EXCLUSION deny-list entry '{deny}' (share-alike / non-commercial / proprietary)";
            }
        }

        // This must apply the same deny-then-allow order as IsPersistable, so that a null reason
        // here always agrees with IsPersistable returning true.
        if (!AllowedPrefixes.Any(prefix => token.StartsWith(prefix, StringComparison.Ordinal)))
        {
            return $"'{token}' is not on the PERSISTABLE allow-list (deny-by-default: an unrecognized license is never persisted)";
        }

        return null;
    }
}
