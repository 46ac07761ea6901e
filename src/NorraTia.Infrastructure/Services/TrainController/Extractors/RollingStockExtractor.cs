using NorraTia.Application.DTOs.TrainController;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Extractors;

/// <summary>
/// Extracts a list of roster items from classified rolling stock blocks in an MFC parse context.
/// Deduplicates by GUID — the first classification wins.
/// </summary>
public class RollingStockExtractor
{
    // Tokens in YRA model paths that signal a bilingual duplicated subtree (strip these)
    private static readonly string[] BilingualSegments = new[]
    {
        "#Lokomotiven",
        "#Wagen",
        "#Gueterwagen",
        "#Reisezugwagen",
        "#Gueterzugbegleitwagen"
    };

    // Scale directory tokens embedded in YRA model paths (placed as path segments)
    private static readonly (string DirectoryToken, string ScaleValue)[] ScaleDirectories = new[]
    {
        ("/HO/", "HO"),
        ("/N/",  "N"),
        ("/O/",  "O"),
        ("/Z/",  "Z"),
        ("/S/",  "S"),
        ("/G/",  "G"),
    };

    // Known scale codes for detecting export path structure
    private static readonly HashSet<string> KnownScales = new(StringComparer.OrdinalIgnoreCase)
    {
        "HO", "N", "O", "Z", "S", "G", "TT", "OO", "HOn3"
    };

    /// <summary>
    /// Walks all classified blocks in the given context, deduplicates by GUID, and returns
    /// one <see cref="TrainControllerRosterItem"/> per unique rolling stock item.
    /// </summary>
    public List<TrainControllerRosterItem> Extract(MfcParseContext context)
    {
        // Case-insensitive so GUIDs differing only in letter case count as the same item.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new List<TrainControllerRosterItem>();

        foreach (var item in context.ClassifiedItems)
        {
            if (!item.IsRollingStock)
                continue;

            var block = item.Block;
            var guid  = block.GuidValue;

            // Deduplicate — skip if we've already processed this GUID
            if (!string.IsNullOrEmpty(guid) && !seen.Add(guid))
                continue;

            var isCar     = item.Classification == RollingStockClassification.Car;
            var type      = MapRollingStockType(item.Classification, item.SubType);
            var modelPath = StripBilingualSegments(block.YraModelPath);
            // Scale detection gets the unstripped path; stripping leaves a double slash but the
            // scale token itself is unaffected.
            var scale     = InferScale(block.YraModelPath);  // use raw path for directory detection

            // Determine the display name and road fields
            var fullName  = block.DecodedName ?? string.Empty;
            // These values are replaced wholesale by the path-derived ones when the name is empty.
            var (reportingMark, roadNumber) = ParseNameComponents(fullName);

            // If name is empty, try to extract from YRA path
            if (string.IsNullOrEmpty(fullName) && !string.IsNullOrEmpty(block.YraModelPath))
            {
                // Example: "$DEFAULTDIR/Rollmaterial/HO/Electric/SNCF_49131.yra" gives "Electric
                // SNCF 49131", "SNCF" and "49131".
                var (yraFull, yraMark, yraRoad) = ParseYraModelPath(block.YraModelPath);
                fullName       = yraFull;
                reportingMark  = yraMark;
                roadNumber     = yraRoad;
            }

            var dto = new TrainControllerRosterItem
            {
                FullName                = fullName,
                ReportingMark           = reportingMark,
                RoadNumber              = roadNumber,
                IsCar                   = isCar,
                ItemType                = isCar ? "Car" : "Locomotive",
                DccAddress              = block.DccTag?.DecodedInt16LE,
                TrainControllerUniqueId = guid,
                ModelFilePath           = modelPath,
                ModelScale              = scale,
                BinaryOffset            = block.StartOffset,
                RollingStockType        = type,
                ClassificationMethod    = item.Tier.ToString(),
                SubType                 = item.SubType,
                Metadata = new TrainControllerMetadata
                {
                    UniqueId   = guid,
                    DccAddress = block.DccTag?.DecodedInt16LE,
                    ModelFile  = modelPath
                }
            };

            results.Add(dto);
        }

        return results;
    }

    /// <summary>
    /// Maps a <see cref="RollingStockClassification"/> + <c>SubType</c> string to a
    /// <see cref="RollingStockType"/> enum value.
    /// </summary>
    internal static RollingStockType MapRollingStockType(RollingStockClassification classification, string? subType)
    {
        if (classification == RollingStockClassification.Locomotive)
        {
            return subType?.ToLowerInvariant() switch
            {
                "diesel"   => RollingStockType.Diesel,
                "steam"    => RollingStockType.Steam,
                "electric" => RollingStockType.Electric,
                "trolley"  => RollingStockType.Trolley,
                _          => RollingStockType.Unknown
            };
        }

        if (classification == RollingStockClassification.Car)
        {
            // Any car subtype other than passenger or caboose, including null, is treated as
            // freight, whereas unmatched locomotive subtypes become Unknown.
            return subType?.ToLowerInvariant() switch
            {
                "passenger" => RollingStockType.Passenger,
                "caboose"   => RollingStockType.Caboose,
                _           => RollingStockType.Freight
            };
        }

        // Reached for classifications that are neither locomotive nor car.
        return RollingStockType.Other;
    }

    /// <summary>
    /// Strips the bilingual duplicate segments from a YRA model file path.
    /// E.g. <c>$DEFAULTDIR/Rollmaterial/#Lokomotiven/HO/Electric/SNCF_49131.yra</c>
    /// becomes  <c>$DEFAULTDIR/Rollmaterial//HO/Electric/SNCF_49131.yra</c>.
    /// </summary>
    internal static string? StripBilingualSegments(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return path;

        var result = path;
        foreach (var segment in BilingualSegments)
            result = result.Replace(segment, string.Empty, StringComparison.Ordinal);

        return result;
    }

    /// <summary>
    /// Infers an HO-scale / O-gauge / N-scale etc. designation from the YRA model file path.
    /// Checks directory components (/HO/, /N/, /O/, /Z/, /S/, /G/).
    /// Returns <c>null</c> when no scale indicator is present.
    /// </summary>
    internal static string? InferScale(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        // The first match in table order wins, so a path containing both "/HO/" and "/N/" reports
        // HO. TT, OO and HOn3 are never returned here.
        foreach (var (token, scale) in ScaleDirectories)
        {
            if (path.Contains(token, StringComparison.OrdinalIgnoreCase))
                return scale;
        }

        return null;
    }

    /// <summary>
    /// Attempts to parse the YRA model path for a full name, reporting mark and road number
    /// when the binary block has an empty <c>DecodedName</c>.
    ///
    /// For a path like
    /// <c>$DEFAULTDIR/Rollmaterial/HO/Electric/SNCF_49131.yra</c>, returns
    /// <c>(FullName="Electric SNCF 49131", ReportingMark="SNCF", RoadNumber="49131")</c>.
    ///
    /// When no road number segment can be identified, <c>RoadNumber</c> is
    /// <c>string.Empty</c> and <c>ReportingMark</c> is the filename without extension.
    /// </summary>
    internal static (string FullName, string ReportingMark, string RoadNumber) ParseYraModelPath(string? yraPath)
    {
        // Strip bilingual segments before splitting
        var cleanPath = StripBilingualSegments(yraPath) ?? yraPath!;

        // Drop the directory placeholder prefix
        foreach (var prefix in new[] { "$DEFAULTDIR/", "$CUSTOMDIR/" })
        {
            // Only one prefix is removed, matching case-insensitively.
            if (cleanPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                cleanPath = cleanPath[prefix.Length..];
                break;
            }
        }

        // Split by forward slash, drop empty segments
        var segments = cleanPath.Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length == 0)
            return (string.Empty, string.Empty, string.Empty);

        // Last segment is the filename — strip .yra extension
        var filenameSegment = segments[^1];
        if (filenameSegment.EndsWith(".yra", StringComparison.OrdinalIgnoreCase))
            filenameSegment = filenameSegment[..^4];

        // Find scale from directory segments
        var detectedScale = string.Empty;
        for (int i = 0; i < segments.Length - 1; i++)
        {
            // The segment after the scale must be a directory, not the filename;
            // "HO/SNCF_49131.yra" yields no prefix.
            if (KnownScales.Contains(segments[i]) && i + 1 < segments.Length - 1)
            {
                // The segment after the scale token is the model/type (e.g. "Electric"),
                // used as a prefix of the full name — reportingMark comes from the filename
                detectedScale = segments[i + 1];
                break;
            }
        }

        // Parse the filename for reporting mark and road number.
        // Pattern <word_chars>_<digits> → split at last underscore followed by digits only
        var reportingMark = filenameSegment;
        var roadNumber    = string.Empty;

        var lastUnderscore = filenameSegment.LastIndexOf('_');
        // An underscore at index 0 is not treated as a separator, so "_123" stays whole as the
        // mark.
        if (lastUnderscore > 0)
        {
            var afterUnderscore = filenameSegment[(lastUnderscore + 1)..];
            // A suffix with any non-digit, such as "SNCF_49131a", keeps the full filename as the
            // mark and an empty road number.
            if (afterUnderscore.Length > 0 && afterUnderscore.All(char.IsDigit))
            {
                reportingMark = filenameSegment[..lastUnderscore];
                roadNumber    = afterUnderscore;
            }
        }

        // Build full name: use scale-related path segment(s) + reporting mark + road number
        string fullName;
        if (!string.IsNullOrEmpty(detectedScale))
        {
            fullName = !string.IsNullOrEmpty(roadNumber)
                ? $"{detectedScale} {reportingMark} {roadNumber}"
                : $"{detectedScale} {reportingMark}";
        }
        else
        {
            fullName = !string.IsNullOrEmpty(roadNumber)
                ? $"{reportingMark} {roadNumber}"
                : reportingMark;
        }

        return (fullName, reportingMark, roadNumber);
    }

    /// <summary>
    /// Splits a full name such as <c>"SNCF 49131"</c> into
    /// <c>ReportingMark</c> (<c>"SNCF"</c>) and <c>RoadNumber</c> (<c>"49131"</c>).
    /// Returns empty strings for whichever component cannot be identified.
    ///
    /// Algorithm: scan name parts from right to left for a part whose characters are
    /// all digits (ignoring an optional leading '#'). When found:
    ///   RoadNumber = that digit token (leading '#' stripped)
    ///   ReportingMark = all remaining parts joined by space
    /// </summary>
    internal static (string ReportingMark, string RoadNumber) ParseNameComponents(string? fullName)
    {
        // Null, empty or whitespace-only names give two empty strings.
        if (string.IsNullOrWhiteSpace(fullName))
            return (string.Empty, string.Empty);

        var name = fullName.Trim();

        // Split on whitespace
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // A single word is returned entirely as the reporting mark, even when it is all digits.
        if (parts.Length < 2)
            return (name, string.Empty);

        // Strip leading "#" to form a candidate road-number token.
        // Iterate from right to left
        for (int i = parts.Length - 1; i >= 1; i--)
        {
            // A bare "#" trims to empty and is rejected by the length check below.
            var token = parts[i].TrimStart('#');
            if (token.Length > 0 && token.All(char.IsDigit))
            {
                var mark = string.Join(" ", parts.Take(i));
                return (mark, token);
            }
        }

        // No numeric road token found — treat the whole name as the reporting mark
        return (name, string.Empty);
    }
}
