using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.ExternalArchives;

/// <summary>
/// Maps source-specific rights URIs to PelvaVan Pro's normalized rights model.
/// </summary>
public static class ArchiveRightsHelper
{
    /// <summary>
    /// Rights URIs that are permissive enough for default import (Public Domain, CC0, CC-BY, CC-BY-SA).
    /// </summary>
    public static readonly HashSet<string> PermissiveRightsUris = new(StringComparer.OrdinalIgnoreCase)
    {
        "http://creativecommons.org/publicdomain/zero/1.0/",           // CC0
        "https://creativecommons.org/publicdomain/zero/1.0/",          // CC0 https
        "http://creativecommons.org/publicdomain/mark/1.0/",           // Public Domain Mark
        "https://creativecommons.org/publicdomain/mark/1.0/",
        "http://creativecommons.org/licenses/by/1.0/",                 // CC BY
        "http://creativecommons.org/licenses/by/2.0/",
        "http://creativecommons.org/licenses/by/2.5/",
        "http://creativecommons.org/licenses/by/3.0/",
        "http://creativecommons.org/licenses/by/4.0/",
        "https://creativecommons.org/licenses/by/4.0/",
        "http://creativecommons.org/licenses/by-sa/1.0/",              // CC BY-SA
        "http://creativecommons.org/licenses/by-sa/2.0/",
        "http://creativecommons.org/licenses/by-sa/2.5/",
        "http://creativecommons.org/licenses/by-sa/3.0/",
        "http://creativecommons.org/licenses/by-sa/4.0/",
        "https://creativecommons.org/licenses/by-sa/4.0/"
    };

    /// <summary>
    /// Rights URIs that we know are restricted.
    /// </summary>
    public static readonly HashSet<string> RestrictedRightsUris = new(StringComparer.OrdinalIgnoreCase)
    {
        "http://rightsstatements.org/vocab/InC/1.0/",             // In Copyright
        "http://rightsstatements.org/vocab/InC-EDU/1.0/",         // In Copyright — Educational Use
        "http://www.europeana.eu/rights/rr-f/",                   // Rights Reserved — Free Access
        "http://www.europeana.eu/rights/rr-p/",                   // Rights Reserved — Paid Access
        "http://creativecommons.org/licenses/by-nc/4.0/",         // NC
        "http://creativecommons.org/licenses/by-nc-sa/4.0/",      // NC-SA
        "http://creativecommons.org/licenses/by-nc-nd/4.0/"       // NC-ND
    };

    /// <summary>
    /// Parses a rights URI and returns the normalized rights classification.
    /// </summary>
    public static ArchiveContentRights ParseRightsUri(string? rightsUri)
    {
        if (string.IsNullOrWhiteSpace(rightsUri))
            return ArchiveContentRights.Unknown;

        // Lower-casing makes the substring tests case-insensitive. Only the trailing slash is
        // trimmed, so any slash inside the path remains available for matching.
        var normalized = rightsUri.ToLowerInvariant().TrimEnd('/');

        // Public Domain / CC0
        if (normalized.Contains("publicdomain/zero")) return ArchiveContentRights.CC0;
        // The Public Domain Mark is reported as PublicDomain, while CC0 keeps its own value even
        // though both map to FreeToUse.
        if (normalized.Contains("publicdomain/mark")) return ArchiveContentRights.PublicDomain;

        // CC licenses — order matters (check SA and NC before generic BY)
        if (normalized.Contains("/by-nc-nd/")) return ArchiveContentRights.CC_BY_NC_ND;
        // The Contains tests are checked in order and the first match wins. "/by-nc-sa/" must be
        // tested before "/by-nc/", and every variant before the bare "/by/".
        if (normalized.Contains("/by-nc-sa/")) return ArchiveContentRights.CC_BY_NC_SA;
        if (normalized.Contains("/by-nc/")) return ArchiveContentRights.CC_BY_NC;
        if (normalized.Contains("/by-nd/")) return ArchiveContentRights.CC_BY_ND;
        if (normalized.Contains("/by-sa/")) return ArchiveContentRights.CC_BY_SA;
        // For example, ".../licenses/by/4.0/" still contains "/by/" after trimming, because the
        // version segment follows it.
        if (normalized.Contains("/by/")) return ArchiveContentRights.CC_BY;

        // RightsStatements.org
        if (normalized.Contains("rightsstatements.org/vocab/inc-edu")) return ArchiveContentRights.InCopyleft_EducationalUse;
        // "inc" is a prefix of "inc-edu", so the educational-use check has to come first.
        if (normalized.Contains("rightsstatements.org/vocab/inc")) return ArchiveContentRights.InCopyright;
        if (normalized.Contains("rightsstatements.org/vocab/cne")) return ArchiveContentRights.NoneApply;
        if (normalized.Contains("rightsstatements.org/vocab/nkc")) return ArchiveContentRights.NoCopyrightOther;

        // Europeana-specific
        if (normalized.Contains("europeana.eu/rights/rr")) return ArchiveContentRights.RightsReserved;

        // Anything unrecognised, including a known host with an unlisted path, becomes Unknown.
        // DetermineUsage then treats it as NonCommercialOnly.
        return ArchiveContentRights.Unknown;
    }

    /// <summary>
    /// Determines the normalized usage policy from rights.
    /// </summary>
    public static ArchiveContentUsage DetermineUsage(ArchiveContentRights rights) => rights switch
    {
        ArchiveContentRights.CC0 => ArchiveContentUsage.FreeToUse,
        ArchiveContentRights.PublicDomain => ArchiveContentUsage.FreeToUse,
        ArchiveContentRights.CC_BY => ArchiveContentUsage.FreeWithAttribution,
        ArchiveContentRights.CC_BY_SA => ArchiveContentUsage.FreeWithAttribution,
        ArchiveContentRights.NoCopyrightOther => ArchiveContentUsage.FreeWithAttribution,
        ArchiveContentRights.CC_BY_ND => ArchiveContentUsage.NoDerivatives,
        ArchiveContentRights.CC_BY_NC => ArchiveContentUsage.NonCommercialOnly,
        ArchiveContentRights.CC_BY_NC_SA => ArchiveContentUsage.NonCommercialOnly,
        ArchiveContentRights.CC_BY_NC_ND => ArchiveContentUsage.NonCommercialOnly,
        ArchiveContentRights.InCopyright => ArchiveContentUsage.EducationalOnly,
        ArchiveContentRights.InCopyleft_EducationalUse => ArchiveContentUsage.EducationalOnly,
        ArchiveContentRights.RightsReserved => ArchiveContentUsage.NoDerivatives,
        ArchiveContentRights.NoneApply => ArchiveContentUsage.NonCommercialOnly,
        ArchiveContentRights.Unknown => ArchiveContentUsage.NonCommercialOnly,
        _ => ArchiveContentUsage.EducationalOnly
    };

    /// <summary>
    /// Returns true if the rights are permissive enough to show in fair-use search results by default.
    /// </summary>
    public static bool IsPermissiveForImages(string? rightsUri)
    {
        // A missing rights link is never treated as permissive.
        if (string.IsNullOrWhiteSpace(rightsUri)) return false;
        // The prefix test also accepts longer forms of a listed URI, such as
        // ".../licenses/by/4.0/deed.en". The match depends on scheme and version exactly as they
        // are listed in the set.
        return PermissiveRightsUris.Contains(rightsUri) ||
               PermissiveRightsUris.Any(p => rightsUri.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A short licence label for display; rights without a standard label give their enum name.
    /// </summary>
    public static string GenerateLicenseDescription(ArchiveContentRights rights) => rights switch
    {
        ArchiveContentRights.PublicDomain => "Public Domain",
        ArchiveContentRights.CC0 => "CC0",
        ArchiveContentRights.CC_BY => "CC BY",
        ArchiveContentRights.CC_BY_SA => "CC BY-SA",
        ArchiveContentRights.CC_BY_NC => "CC BY-NC",
        ArchiveContentRights.CC_BY_NC_SA => "CC BY-NC-SA",
        ArchiveContentRights.CC_BY_ND => "CC BY-ND",
        ArchiveContentRights.CC_BY_NC_ND => "CC BY-NC-ND",
        ArchiveContentRights.InCopyright => "In Copyright",
        ArchiveContentRights.NoKnownCopyright => "No Known Copyright",
        _ => rights.ToString()
    };

    /// <summary>
    /// Generates a standardized attribution string for UI display.
    /// </summary>
    public static string GenerateAttribution(ArchiveItem item)
    {
        // Empty parts are skipped, so there are no dangling separators when Title, Creator or
        // DataProvider is absent.
        var parts = new List<string>();

        if (!string.IsNullOrEmpty(item.Title))
            parts.Add($"\"{item.Title}\"");

        if (!string.IsNullOrEmpty(item.Creator))
            parts.Add($"by {item.Creator}");

        if (!string.IsNullOrEmpty(item.DataProvider))
            parts.Add($"via {item.DataProvider}");

        // The source is always added, so the result is never empty.
        parts.Add($"Source: {item.Source}");

        // Only the four permissive licences get a label; every other rights value adds no licence
        // part.
        var license = item.Rights switch
        {
            ArchiveContentRights.CC0 => "CC0",
            ArchiveContentRights.PublicDomain => "Public Domain",
            ArchiveContentRights.CC_BY => "CC BY",
            ArchiveContentRights.CC_BY_SA => "CC BY-SA",
            _ => null
        };
        if (license is not null)
            parts.Add($"License: {license}");

        // For example: "Old Loco" | by J | via Museum | Source: Europeana | License: CC BY.
        return string.Join(" | ", parts);
    }
}
