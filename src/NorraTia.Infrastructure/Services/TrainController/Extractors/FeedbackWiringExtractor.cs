/*
 * Builds one feedback-wiring DTO for each parsed block whose nearest class is in the target set.
 * Name, GUID and DCC address come straight from the block. The remaining fields are read from
 * tags, picked by type byte and then by their position in block.Tags. Each helper fills its own
 * DTO fields and sets them only when the matching tag exists. Anything missing keeps the DTO
 * default.
 */
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController.Models;
using System.Buffers.Binary;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services.TrainController.Extractors;

/// <summary>
/// Extracts switchboard sensor feedback wiring from CSwitchboardElementFeedbackContact and
/// CSwitchboardConnectionFeedback class instances in an MFC parse context.
/// </summary>
public class FeedbackWiringExtractor
{
    /// <summary>
    /// Ordinal comparison makes the class-name match exact and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> TargetClasses = new(StringComparer.Ordinal)
    {
        "CSwitchboardElementFeedbackContact",
        "CSwitchboardConnectionFeedback"
    };

    // Confirmed MFC tag type byte encoding
    private const byte TagBoolFlags = 0x14;   // Boolean flags (normal state, toggle, reset)
    private const byte TagIntValues = 0x1C;   // Int16 values (memory period, digital system ID)
    private const byte TagGuidRef = 0x16;   // Indicator GUID reference strings
    private const byte TagStringValue = 0x1A;   // Memory mode type / track name strings

    /// <summary>
    /// Walks all parsed blocks in the given context and extracts feedback wiring for target sensor classes.
    /// </summary>
    public List<TrainControllerFeedbackWiring> Extract(MfcParseContext context)
    {
        var results = new List<TrainControllerFeedbackWiring>();

        // Blocks with no NearestClass are skipped, and ToList snapshots the filtered sequence
        // before iteration.
        foreach (var block in context.Blocks
            .Where(b => b.NearestClass is not null && TargetClasses.Contains(b.NearestClass.ClassName))
            .ToList())
        {
            var dto = new TrainControllerFeedbackWiring
            {
                SensorName       = block.DecodedName ?? string.Empty,
                SensorUniqueId   = block.GuidValue,
                FeedbackAddress  = block.DccTag?.DecodedInt16LE,
            };

            // Grid position from tag 0x15 — uint16 LE at offset 0, uint16 LE at offset 2
            var gridTag = block.Tags.FirstOrDefault(t => t.Type == 0x15);
            // The length check guards both 16-bit reads, and a shorter tag leaves GridCol and
            // GridRow unset. For example, bytes 03 00 07 00 give column 3 and row 7.
            if (gridTag is not null && gridTag.RawData.Length >= 4)
            {
                var span = gridTag.RawData.Span;
                dto.GridCol = BinaryPrimitives.ReadUInt16LittleEndian(span);
                dto.GridRow = BinaryPrimitives.ReadUInt16LittleEndian(span[2..]);
            }

            // The four helpers write disjoint fields, so their call order does not affect the
            // result.
            ExtractBooleanFlags(block, dto);
            ExtractIntValues(block, dto);
            ExtractGuidReferences(block, dto);
            ExtractMemoryMode(block, dto);

            results.Add(dto);
        }

        return results;
    }

    private static void ExtractBooleanFlags(TlvBlock block, TrainControllerFeedbackWiring dto)
    {
        // Flags are positional: the first tag keeps its raw byte as NormalState, and the second
        // and third become booleans by a nonzero test. An empty tag skips only its own slot
        // without shifting the others.
        var boolTags = block.Tags.Where(t => t.Type == TagBoolFlags).ToList();
        if (boolTags.Count >= 1 && boolTags[0].RawData.Length >= 1)
            dto.NormalState = boolTags[0].RawData.Span[0];
        if (boolTags.Count >= 2 && boolTags[1].RawData.Length >= 1)
            dto.ToggleFlag = boolTags[1].RawData.Span[0] != 0;
        if (boolTags.Count >= 3 && boolTags[2].RawData.Length >= 1)
            dto.ForcedResetFlag = boolTags[2].RawData.Span[0] != 0;
    }

    private static void ExtractIntValues(TlvBlock block, TrainControllerFeedbackWiring dto)
    {
        // Also positional: a tag whose DecodedInt16LE is null leaves its field unchanged, and tags
        // after the second are ignored.
        var intTags = block.Tags.Where(t => t.Type == TagIntValues).ToList();
        if (intTags.Count >= 1)
        {
            var val = intTags[0].DecodedInt16LE;
            if (val.HasValue) dto.MemoryPeriodMs = val.Value;
        }
        if (intTags.Count >= 2)
        {
            var val = intTags[1].DecodedInt16LE;
            if (val.HasValue) dto.DigitalSystemId = val.Value;
        }
    }

    private static void ExtractGuidReferences(TlvBlock block, TrainControllerFeedbackWiring dto)
    {
        var guidTags = block.Tags.Where(t => t.Type == TagGuidRef).ToList();
        // The first tag becomes the reference indicator. Every later tag with a non-null string is
        // collected into a JSON array such as ["a","b"], and nothing is written if none qualify.
        if (guidTags.Count >= 1 && guidTags[0].DecodedString is not null)
            dto.ReferenceIndicatorId = guidTags[0].DecodedString;
        if (guidTags.Count >= 2)
        {
            var highlighted = guidTags
                .Skip(1)
                .Where(t => t.DecodedString is not null)
                .Select(t => t.DecodedString!)
                .ToList();
            if (highlighted.Count > 0)
                dto.HighlightedTrackElementsJson = JsonSerializer.Serialize(highlighted);
        }
    }

    private static void ExtractMemoryMode(TlvBlock block, TrainControllerFeedbackWiring dto)
    {
        // Only the second string tag is read, so fewer than two tags leaves MemoryMode unset.
        var modeTags = block.Tags.Where(t => t.Type == TagStringValue).ToList();
        if (modeTags.Count >= 2 && modeTags[1].DecodedString is not null)
            dto.MemoryMode = modeTags[1].DecodedString;
    }
}
