/*
 * Assigns each block Locomotive, Car or Unknown. It tries, in order, the block's model path, the
 * exact name of its nearest class definition and its tag types, stopping at the first that gives
 * an answer. Blocks without a model path, or whose nearest class is CConsistConnection, stop
 * before any tier and are returned as Unclassified with false as the boolean argument. Blocks that
 * pass every tier without a match get true. Only the path tier fills in a sub-type.
 */
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Pipeline;

/// <summary>
/// Classifies TLV blocks as Locomotive or Car using a tiered cascade:
///   Tier 1 YRA path: content folder in the model path.
///   Tier 2 MFC class: strict class-name match.
///   Tier 3 TLV tag heuristic: locomotive-exclusive tag types.
///   Tier 4 Unclassified: everything else.
/// </summary>
public class RollingStockClassifier
{
    /// <summary>
    /// Matched case-insensitively anywhere in the path; the locomotive marker is tried first, so a
    /// path containing both markers is a locomotive.
    /// </summary>
    private const string LocomotivePathMarker = "Locomotives#Lokomotiven/";
    private const string CarPathMarker = "Cars#Wagen/";

    private static readonly string[] LocoSubTypes = ["Diesel", "Steam", "Electric", "Trolley"];

    /// <summary>
    /// Each pair maps a folder name after the car marker to the sub-type reported for it.
    /// </summary>
    private static readonly (string Path, string Type)[] CarSubTypes =
    [
        ("Freight Cars#Gueterwagen",         "Freight"),
        ("Passenger Cars#Reisezugwagen", "Passenger"),
        ("Cabooses#Gueterzugbegleitwagen",    "Caboose"),
    ];

    private static readonly HashSet<string> LocoMfcClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "CTrainConnection",
        "CTrain",
    };

    private static readonly HashSet<string> CarMfcClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "CCarConnection",
        "CCar",
    };

    /// <summary>
    /// Any tag of one of these types marks a locomotive; this tier has no car counterpart, so it
    /// never yields Car.
    /// </summary>
    private static readonly HashSet<byte> LocoExclusiveTagTypes =
    [
        0x23,
        0x24,
        0x36,
        0x46,
        0x16,
    ];

    private static readonly HashSet<string> ExcludedMfcClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "CConsistConnection",
    };

    public List<ClassifiedItem> Classify(List<TlvBlock> blocks, List<MfcClassDefinition> classMap)
    {
        // One result per block, in the input order.
        List<ClassifiedItem> results = new(blocks.Count);

        foreach (TlvBlock block in blocks)
        {
            results.Add(ClassifyBlock(block));
        }

        return results;
    }

    private static ClassifiedItem ClassifyBlock(TlvBlock block)
    {
        // A null or empty path ends classification here, so the later tiers only ever see blocks
        // that have a path.
        if (string.IsNullOrEmpty(block.YraModelPath))
        {
            return new ClassifiedItem(block, false, Models.RollingStockClassification.Unknown, Models.ClassificationTier.Unclassified, null, null);
        }

        // Checked before the path tier, so a consist connection is unclassified even if its path
        // names a locomotive or car folder.
        if (block.NearestClass != null && ExcludedMfcClasses.Contains(block.NearestClass.ClassName))
        {
            return new ClassifiedItem(block, false, Models.RollingStockClassification.Unknown, Models.ClassificationTier.Unclassified, block.YraModelPath, null);
        }

        ClassifiedItem? pathResult = TryClassifyByPath(block);

        if (pathResult is not null)
            return pathResult;

        ClassifiedItem? classResult = TryClassifyByMfcClass(block);

        if (classResult is not null)
            return classResult;

        ClassifiedItem? heuristicResult = TryClassifyByTagHeuristic(block);

        if (heuristicResult is not null)
            return heuristicResult;

        return new ClassifiedItem(block, true, Models.RollingStockClassification.Unknown, Models.ClassificationTier.Unclassified, block.YraModelPath, null);
    }

    private static ClassifiedItem? TryClassifyByPath(TlvBlock block)
    {
        // The ! is backed by ClassifyBlock, which returns before this call when the path is null
        // or empty.
        string yraPath = block.YraModelPath!;

        int locoMarkerIdx = yraPath.IndexOf(LocomotivePathMarker, StringComparison.OrdinalIgnoreCase);

        if (locoMarkerIdx >= 0)
        {
            string? locoType = ExtractLocoSubType(yraPath, locoMarkerIdx + LocomotivePathMarker.Length);
            return new ClassifiedItem(block, true, RollingStockClassification.Locomotive, Models.ClassificationTier.YraPath, yraPath, locoType);
        }

        int carMarkerIdx = yraPath.IndexOf(CarPathMarker, StringComparison.OrdinalIgnoreCase);

        if (carMarkerIdx >= 0)
        {
            string? carType = ExtractCarSubType(yraPath, carMarkerIdx + CarPathMarker.Length);
            return new ClassifiedItem(block, true, RollingStockClassification.Car, Models.ClassificationTier.YraPath, yraPath, carType);
        }

        return null;
    }

    private static ClassifiedItem? TryClassifyByMfcClass(TlvBlock block)
    {
        MfcClassDefinition? cls = block.NearestClass;

        if (cls is null)
            return null;

        // Whole-name comparison ignoring case: CTrain matches, a longer name such as CTrainX does
        // not, and the sub-type stays null.
        if (LocoMfcClasses.Contains(cls.ClassName))
            return new ClassifiedItem(block, true, RollingStockClassification.Locomotive, Models.ClassificationTier.MfcClass, block.YraModelPath, null);

        if (CarMfcClasses.Contains(cls.ClassName))
            return new ClassifiedItem(block, true, RollingStockClassification.Car, Models.ClassificationTier.MfcClass, block.YraModelPath, null);

        return null;
    }

    private static ClassifiedItem? TryClassifyByTagHeuristic(TlvBlock block)
    {
        bool hasLocoTag = block.Tags.Any(t => LocoExclusiveTagTypes.Contains(t.Type));

        if (hasLocoTag)
            return new ClassifiedItem(block, true, RollingStockClassification.Locomotive, Models.ClassificationTier.TlvTagHeuristic, block.YraModelPath, null);

        return null;
    }

    private static string? ExtractLocoSubType(string path, int afterMarkerIndex)
    {
        ReadOnlySpan<char> remainder = path.AsSpan(afterMarkerIndex);

        // The sub-type must be followed by '/': after the marker, "Steam/Big.yra" yields Steam,
        // while "SteamEngines/x.yra" yields null.
        foreach (string subType in LocoSubTypes)
        {
            if (remainder.StartsWith(subType.AsSpan(), StringComparison.OrdinalIgnoreCase)
                && remainder.Length > subType.Length
                && remainder[subType.Length] == '/')
            {
                return subType;
            }
        }

        return null;
    }

    private static string? ExtractCarSubType(string path, int afterMarkerIndex)
    {
        ReadOnlySpan<char> remainder = path.AsSpan(afterMarkerIndex);

        // Same rule for cars, returning the short type name:
        // "Cabooses#Gueterzugbegleitwagen/x.yra" after the marker gives Caboose.
        foreach ((string pathFragment, string typeName) in CarSubTypes)
        {
            if (remainder.StartsWith(pathFragment.AsSpan(), StringComparison.OrdinalIgnoreCase)
                && remainder.Length > pathFragment.Length
                && remainder[pathFragment.Length] == '/')
            {
                return typeName;
            }
        }

        return null;
    }
}
