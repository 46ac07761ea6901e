using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController.Models;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services.TrainController.Extractors;

/// <summary>
/// Extracts hidden yard configuration from CHiddenYard class instances in an MFC parse context.
/// </summary>
public class HiddenYardConfigExtractor
{
    private static readonly HashSet<string> TargetClasses = new(StringComparer.Ordinal)
    {
        "CHiddenYard"
    };

    // MFC tag type bytes for hidden yard fields
    private const byte TagStringValue = 0x1A;   // Block/track name strings
    private const byte TagSecondaryString = 0x2A;   // Secondary block name strings
    private const byte TagInt16Value = 0x1C;   // Mode enum

    // Mode enum values
    private static readonly Dictionary<int, string> ModeMap = new()
    {
        { 0, "MoveUp"  },
        { 1, "Lineup"  },
        { 2, "Sorting" }
    };

    /// <summary>
    /// Walks all parsed blocks in the given context and extracts hidden yard configuration.
    /// </summary>
    public List<TrainControllerHiddenYardConfig> Extract(MfcParseContext context)
    {
        var results = new List<TrainControllerHiddenYardConfig>();

        // Only CHiddenYard blocks are read; with none present the result is an empty list.
        foreach (var block in context.Blocks
            .Where(b => b.NearestClass is not null && TargetClasses.Contains(b.NearestClass.ClassName))
            .ToList())
        {
            var dto = new TrainControllerHiddenYardConfig
            {
                Name               = block.DecodedName ?? string.Empty,
                TrainControllerUniqueId = block.GuidValue
            };

            ExtractEntryExitBlocks(block, dto);
            ExtractTrackNames(block, dto);
            ExtractMode(block, dto);

            results.Add(dto);
        }

        return results;
    }

    /// <summary>
    /// Empty or undecoded 0x2A strings are filtered out before indexing, so entry and exit are the
    /// first two non-empty ones, in tag order.
    /// </summary>
    private static void ExtractEntryExitBlocks(TlvBlock block, TrainControllerHiddenYardConfig dto)
    {
        var secondaryStrings = block.Tags
            .Where(t => t.Type == TagSecondaryString && !string.IsNullOrEmpty(t.DecodedString))
            .ToList();

        if (secondaryStrings.Count >= 1) dto.EntryBlockName = secondaryStrings[0].DecodedString;
        if (secondaryStrings.Count >= 2) dto.ExitBlockName  = secondaryStrings[1].DecodedString;
    }

    private static void ExtractTrackNames(TlvBlock block, TrainControllerHiddenYardConfig dto)
    {
        // First string-type tag is the yard name; subsequent ones are track names
        var stringTags = block.Tags
            .Where(t => t.Type == TagStringValue && !string.IsNullOrEmpty(t.DecodedString))
            .ToList();

        // With only the yard name present, track names and track count stay unset instead of
        // becoming an empty list and zero.
        if (stringTags.Count > 1)
        {
            var tracks = stringTags.Skip(1).Select(t => t.DecodedString!).ToList();
            // The count always equals the number of serialized names, e.g. three track strings
            // after the name give a count of 3.
            dto.TrackNamesJson = JsonSerializer.Serialize(tracks);
            dto.TrackCount     = tracks.Count;
        }
    }

    private static void ExtractMode(TlvBlock block, TrainControllerHiddenYardConfig dto)
    {
        var modeTag = block.Tags.FirstOrDefault(t => t.Type == TagInt16Value);
        // Only the first 0x1C tag is considered; a value outside 0 to 2 or one that fails to
        // decode leaves the mode unset.
        if (modeTag?.DecodedInt16LE is { } modeVal && ModeMap.TryGetValue(modeVal, out var modeStr))
            dto.Mode = modeStr;
    }
}
