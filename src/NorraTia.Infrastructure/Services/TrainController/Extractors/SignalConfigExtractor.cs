/*
 * Builds signal configuration records from parsed MFC blocks whose nearest class is one of four
 * signal classes, returned in the order the blocks appear in the context. For each block, a class
 * lookup table supplies the starting signal type, aspect count and the highest aspect count a tag
 * may set. Block tags then fill in the rest: grid position, the stop-restricted flag, an optional
 * aspect count override and a style string. The generic signal class has its type name recomputed
 * last, from the final aspect count.
 */
using System.Buffers.Binary;
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Extractors;

public class SignalConfigExtractor
{
    private static readonly HashSet<string> TargetClasses = new(StringComparer.Ordinal)
    {
        "CSwitchboardElementSignal",
        "CSwitchboardElementSignalFour",
        "CSwitchboardElementSignalHp0Hp1",
        "CSwitchboardElementSignalHp0Hp1Hp2"
    };

    /// <summary>
    /// Tuple holds the type name, the default aspect count and the upper bound for the type 28
    /// override; the generic class starts at 2 aspects but may be raised to 4.
    /// </summary>
    private static readonly Dictionary<string, (string SignalType, int AspectCount, int MaxAspects)> SignalTypeMap =
        new(StringComparer.Ordinal)
        {
            ["CSwitchboardElementSignal"] = ("Two", 2, 4),
            ["CSwitchboardElementSignalFour"] = ("Four", 4, 4),
            ["CSwitchboardElementSignalHp0Hp1"] = ("Hp0Hp1", 2, 2),
            ["CSwitchboardElementSignalHp0Hp1Hp2"] = ("Hp0Hp1Hp2", 3, 3)
        };

    private const byte TagBoolFlags = 20;
    private const byte TagIntValue = 28;
    private const byte TagStringValue = 26;

    /// <summary>
    /// Extract signal configurations from MFC parse context.
    /// </summary>
    public List<TrainControllerSignalConfig> Extract(MfcParseContext context)
    {
        var results = new List<TrainControllerSignalConfig>();

        // Filter blocks by target class
        var targetBlocks = context.Blocks
            .Where(b => b.NearestClass != null && TargetClasses.Contains(b.NearestClass.ClassName))
            .ToList();

        foreach (var block in targetBlocks)
        {
            // The filter above only keeps blocks with a non-null nearest class, so the
            // null-forgiving operator holds here.
            var className = block.NearestClass!.ClassName;

            if (!SignalTypeMap.TryGetValue(className, out var typeInfo))
            {
                typeInfo = ("Two", 2, 4); // Default fallback
            }

            var dto = new TrainControllerSignalConfig
            {
                Name = block.DecodedName ?? string.Empty,
                TrainControllerUniqueId = block.GuidValue,
                DccAddress = block.DccTag?.DecodedInt16LE,
                SignalType = typeInfo.SignalType,
                AspectCount = typeInfo.AspectCount
            };

            // Get grid position from Type 21 tag
            var gridTag = block.Tags.FirstOrDefault(t => t.Type == 21);
            // Needs at least 4 bytes: the column is read from bytes 0-1 and the row from bytes
            // 2-3, little endian, so bytes 05 00 0C 00 give column 5, row 12; shorter or missing
            // tags leave the grid unset.
            if (gridTag != null && gridTag.RawData.Length >= 4)
            {
                var span = gridTag.RawData.Span;
                dto.GridCol = BinaryPrimitives.ReadUInt16LittleEndian(span);
                dto.GridRow = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(2));
            }

            // Extract boolean flags from Type 20 tags
            ExtractBooleanFlags(block, dto);

            // Extract aspect count override from Type 28
            ExtractAspectCountOverride(block, dto, typeInfo.MaxAspects);

            // Extract signal style from Type 26
            ExtractSignalStyle(block, dto);

            // Derive the signal type from the aspect count for the generic signal class
            if (className == "CSwitchboardElementSignal")
            {
                // This must run after the override step so the type name follows the final count;
                // for example, a generic signal with a type 28 value of 3 becomes "Three".
                dto.SignalType = dto.AspectCount switch
                {
                    3 => "Three",
                    4 => "Four",
                    _ => "Two"
                };
            }

            results.Add(dto);
        }

        return results;
    }

    private static void ExtractBooleanFlags(TlvBlock block, TrainControllerSignalConfig dto)
    {
        // Type 20 tags: boolean flag values
        var boolTags = block.Tags.Where(t => t.Type == TagBoolFlags).ToList();
        // Only the first type 20 tag is read, and any nonzero first byte means true; with no such
        // tag the property is left as constructed.
        if (boolTags.Count >= 1)
        {
            // First Type 20 tag = StopRestricted
            if (boolTags[0].RawData.Length >= 1)
            {
                dto.StopRestricted = boolTags[0].RawData.Span[0] != 0;
            }
        }
    }

    private static void ExtractAspectCountOverride(TlvBlock block, TrainControllerSignalConfig dto, int maxAspects)
    {
        // Type 28 tags: Can override aspect count
        var aspectOverride = block.Tags
            .FirstOrDefault(t => t.Type == TagIntValue)?
            .DecodedInt16LE;

        // Comparisons with a null nullable are false, so a missing tag keeps the class default;
        // out-of-range values are ignored too, for example 3 on an Hp0Hp1 signal, whose maximum is
        // 2.
        if (aspectOverride >= 2 && aspectOverride <= maxAspects)
        {
            dto.AspectCount = aspectOverride.Value;
        }
    }

    private static void ExtractSignalStyle(TlvBlock block, TrainControllerSignalConfig dto)
    {
        // Type 26 tags: String values (signal update events, style strings)
        var stringTags = block.Tags.Where(t => t.Type == TagStringValue && t.DecodedString != null).ToList();
        // Tags without a decoded string are dropped before indexing, so "second" counts only tags
        // that decoded to a string.
        if (stringTags.Count >= 2)
        {
            // Second Type 26 tag = signal style string in some cases
            dto.SignalStyle = stringTags[1].DecodedString;
        }
    }
}
