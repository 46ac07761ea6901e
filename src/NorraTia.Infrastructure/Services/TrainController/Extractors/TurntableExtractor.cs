using System.Buffers.Binary;
using System.Text.Json;
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Extractors;

/// <summary>
/// Extracts turntable configurations from MFC TLV blocks.
/// Handles <c>CTurntable</c>, <c>CSwitchboardElementTurntable</c>, and
/// <c>CSwitchboardTurntableConnection</c> objects. Pulls DCC addressing,
/// grid placement, boolean flags, timing parameters, controller type,
/// float metrics (speed, acceleration), track exit connections, and
/// GUID references from the TLV payload stream.
/// <para>
/// Tag mapping for turntable blocks (empirically derived from RT_XMAS pack):
/// </para>
/// <list type="table">
///   <listheader><term>Tag</term><description>Content</description></listheader>
///   <item><term>0x14 (20)</term><description>Boolean flags (mode, paternoster, orientation)</description></item>
///   <item><term>0x15 (21)</term><description>Column/Row position (2×uint16 LE)</description></item>
///   <item><term>0x19 (25)</term><description>Controller type tag</description></item>
///   <item><term>0x2A (42)</term><description>Track exit name string</description></item>
///   <item><term>0x1C (28)</term><description>Timing values (turn time, step time, switch time)</description></item>
///   <item><term>0x29 (41)</term><description>DCC Address count</description></item>
///   <item><term>0x1E (30)</term><description>Float values (speed, acceleration)</description></item>
///   <item><term>0x2C (44)</term><description>GUID reference (track bridge, feedback contact)</description></item>
/// </list>
/// </summary>
public class TurntableExtractor
{
    /// <summary>
    /// Only blocks whose nearest class name matches one of these exactly (ordinal, case-sensitive)
    /// become turntable entries; any other class is skipped.
    /// </summary>
    private static readonly HashSet<string> TargetClasses = new(StringComparer.Ordinal)
    {
        "CTurntable",
        "CSwitchboardElementTurntable",
        "CSwitchboardTurntableConnection"
    };

    /// <summary>Tag byte holding boolean flag array (mode, paternoster, orientation).</summary>
    private const byte TagBoolFlags = 0x14;

    /// <summary>Tag byte holding column/row coordinate pair.</summary>
    private const byte TagCoord = 0x15;

    /// <summary>Tag byte holding output configuration (controller type).</summary>
    private const byte TagOutputConfig = 0x19;

    /// <summary>Tag byte holding track exit name.</summary>
    private const byte TagName2 = 0x2A;

    /// <summary>Tag byte holding integer value (timing, controller id).</summary>
    private const byte TagIntValue = 0x1C;

    /// <summary>Tag byte holding float value (speed, acceleration).</summary>
    private const byte TagFloatValue = 0x1E;

    /// <summary>Tag bytes related to DCC addressing.</summary>
    private const byte TagDccAddress = 0x28;
    /// <summary>
    /// Tag 0x28 is declared but not read here; the DCC address itself comes from the block's own
    /// DccTag, and only 0x29 is read as a count.
    /// </summary>
    private const byte TagDccAddress2 = 0x29;

    /// <summary>Tag byte holding GUID reference (track/bridge/feedback contact).</summary>
    private const byte TagGuidRef = 0x2C;

    /// <summary>
    /// Maps controller type IDs to human-readable controller type names.
    /// </summary>
    private static readonly Dictionary<int, string> ControllerTypeMap = new Dictionary<int, string>
    {
        [0] = "Generic",
        [1] = "Marklin7686",
        [2] = "Fleischmann",
        [3] = "Roco",
        [4] = "Peco",
        [5] = "Heljan",
        [6] = "LDT",
        [7] = "Viessmann"
    };

    /// <summary>
    /// Camel case applies only to the track exit JSON; the variable extractor serializes with
    /// default options, so its property names keep their declared casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Returns one entry per matching block, in block order, even when no tag is found; empty input
    /// gives an empty list. Unmatched fields keep the DTO defaults.
    /// </summary>
    public List<TrainControllerTurntableConfig> Extract(MfcParseContext context)
    {
        var results = new List<TrainControllerTurntableConfig>();

        var relevantBlocks = context.Blocks
            .Where(b => b.NearestClass != null && TargetClasses.Contains(b.NearestClass.ClassName))
            .ToList();

        foreach (var block in relevantBlocks)
        {
            // A missing decoded name becomes an empty string rather than null, so every turntable
            // entry has a non-null name.
            var dto = new TrainControllerTurntableConfig
            {
                Name = block.DecodedName ?? string.Empty,
                TrainControllerUniqueId = block.GuidValue,
                DccAddress = block.DccTag?.DecodedInt16LE
            };

            // DCC Address count tag (0x29 = 41)
            ExtractDccAddressCount(block, dto);

            // Grid position from tag 0x15 (CoordTag: 2×uint16)
            ExtractGridPosition(block, dto);

            // Boolean flags from tag 0x14 (Mode, Paternoster, Orientation)
            ExtractBooleanFlags(block, dto);

            // Timing values from tag 0x1C
            ExtractTimingValues(block, dto);

            // Controller type from tag 0x19 (OutputConfig)
            ExtractControllerType(block, dto);

            // Float values from tag 0x1E (FloatValue chain: speed, acceleration)
            ExtractFloatValues(block, dto);

            // GUID references from tag 0x2C (GuidRef chain)
            ExtractGuidReferences(block, dto);

            // Track exits from tag 0x2A (Name2 chain — BridgeExit array)
            ExtractTrackExits(block, dto);

            // Track exits must run after the float values, because the opposite-exit math reads
            // MaxTracks, which the float step sets.
            results.Add(dto);
        }

        return results;
    }

    private static void ExtractDccAddressCount(TlvBlock block, TrainControllerTurntableConfig dto)
    {
        // Tag 0x29 = DCC address count
        var tag = block.Tags.FirstOrDefault(t => t.Type == TagDccAddress2);
        if (tag != null)
        {
            if (tag.DecodedInt16LE.HasValue)
            {
                dto.DccAddressCount = tag.DecodedInt16LE.Value;
            }
        }
    }

    private static void ExtractGridPosition(TlvBlock block, TrainControllerTurntableConfig dto)
    {
        var coordTag = block.Tags.FirstOrDefault(t => t.Type == TagCoord);
        // Fewer than four bytes leaves the grid position unset; the two values are never read
        // separately.
        if (coordTag != null && coordTag.RawData.Length >= 4)
        {
            // Parse as 2×uint16 LE: first = col, second = row
            var span = coordTag.RawData.Span;
            // Little-endian pairs: bytes 05 00 0C 00 give column 5, row 12.
            dto.GridCol = BinaryPrimitives.ReadUInt16LittleEndian(span);
            dto.GridRow = BinaryPrimitives.ReadUInt16LittleEndian(span[2..]);

            // If there are 8+ bytes, remaining may contain width/height
            if (coordTag.RawData.Length >= 8)
            {
                dto.GridWidth = BinaryPrimitives.ReadUInt16LittleEndian(span[4..]);
                dto.GridHeight = BinaryPrimitives.ReadUInt16LittleEndian(span[6..]);
            }
        }
    }

    private static void ExtractBooleanFlags(TlvBlock block, TrainControllerTurntableConfig dto)
    {
        // The three flags are told apart only by order of appearance; the first tag is mode, the
        // second paternoster, the third orientation.
        var boolTags = block.Tags
            .Where(t => t.Type == TagBoolFlags)
            .ToList();

        if (boolTags.Count >= 1 && boolTags[0].RawData.Length >= 1)
        {
            // Any non-zero first byte counts as true; only the first byte of each tag is read.
            dto.Mode = boolTags[0].RawData.Span[0] != 0
                ? "TransferTable"
                : "Turntable";
        }

        if (boolTags.Count >= 2 && boolTags[1].RawData.Length >= 1)
        {
            dto.PaternosterEnabled = boolTags[1].RawData.Span[0] != 0;
        }

        if (boolTags.Count >= 3 && boolTags[2].RawData.Length >= 1)
        {
            dto.Orientation = boolTags[2].RawData.Span[0] != 0
                ? "Vertical"
                : "Horizontal";
        }
    }

    private static void ExtractTimingValues(TlvBlock block, TrainControllerTurntableConfig dto)
    {
        // Timing values are also position-based: first turn, then step, then switch time. A tag
        // without a decoded int leaves its field unset without shifting the others.
        var intTags = block.Tags
            .Where(t => t.Type == TagIntValue)
            .ToList();

        if (intTags.Count >= 1 && intTags[0].DecodedInt16LE.HasValue)
        {
            dto.TurnTimeMs = intTags[0].DecodedInt16LE.Value;
        }

        if (intTags.Count >= 2 && intTags[1].DecodedInt16LE.HasValue)
        {
            dto.StepTimeMs = intTags[1].DecodedInt16LE.Value;
        }

        if (intTags.Count >= 3 && intTags[2].DecodedInt16LE.HasValue)
        {
            dto.SwitchTimeMs = intTags[2].DecodedInt16LE.Value;
        }
    }

    private static void ExtractControllerType(TlvBlock block, TrainControllerTurntableConfig dto)
    {
        var configTags = block.Tags
            .Where(t => t.Type == TagOutputConfig)
            .ToList();

        if (configTags.Count >= 1)
        {
            // First 0x19 tag = output configuration / controller type
            if (configTags[0].DecodedInt16LE.HasValue)
            {
                var typeId = configTags[0].DecodedInt16LE.Value;
                // Unknown ids fall back to "Generic" instead of leaving the type unset, so id 0
                // and an unmapped id give the same output.
                dto.ControllerType = ControllerTypeMap.GetValueOrDefault(typeId, "Generic");
            }
            else if (configTags[0].RawData.Length >= 1)
            {
                // With no decoded int, the first raw byte is used as the id, so its range is 0 to
                // 255.
                var typeId = configTags[0].RawData.Span[0];
                dto.ControllerType = ControllerTypeMap.GetValueOrDefault(typeId, "Generic");
            }
        }

        if (configTags.Count >= 2)
        {
            // Second 0x19 tag = digitalSystemId
            if (configTags[1].DecodedInt16LE.HasValue)
            {
                dto.DigitalSystemId = configTags[1].DecodedInt16LE.Value;
            }
            else if (configTags[1].RawData.Length >= 1)
            {
                // Same fallback as the controller type: first raw byte when no 16-bit value
                // decodes.
                dto.DigitalSystemId = configTags[1].RawData.Span[0];
            }
        }
    }

    private static void ExtractFloatValues(TlvBlock block, TrainControllerTurntableConfig dto)
    {
        var floatTags = block.Tags
            .Where(t => t.Type == TagFloatValue)
            .ToList();

        if (floatTags.Count >= 1 && floatTags[0].DecodedFloat64.HasValue)
        {
            // Speed — stored as MaxTracks for turntable (number of tracks)
            var speedValue = floatTags[0].DecodedFloat64.Value;
            // The cast truncates toward zero, so 7.9 becomes 7; a negative value gives a negative
            // MaxTracks, which then skips the opposite-exit math.
            dto.MaxTracks = (int)speedValue;
        }

        if (floatTags.Count >= 2 && floatTags[1].DecodedFloat64.HasValue)
        {
            // Acceleration — stored as the current position
            var accelValue = floatTags[1].DecodedFloat64.Value;
            // Truncated like MaxTracks: 2.6 becomes position 2.
            dto.CurrentPosition = (int)accelValue;
        }
    }

    private static void ExtractGuidReferences(TlvBlock block, TrainControllerTurntableConfig dto)
    {
        var guidRefs = block.Tags
            .Where(t => t.Type == TagGuidRef)
            .ToList();

        // A first GUID tag with no decoded string leaves BridgeBlockId unset but still counts as
        // first; later tags do not shift into its place.
        if (guidRefs.Count >= 1 && guidRefs[0].DecodedString != null)
        {
            // First 0x2C = track/bridge reference GUID
            dto.BridgeBlockId = guidRefs[0].DecodedString;
        }

        // The second GUID tag feeds FeedbackAddress here and is reused as the first exit's element
        // id below.
        if (guidRefs.Count >= 2)
        {
            // Second 0x2C = feedback contact GUID — try to parse as int for FeedbackAddress
            if (guidRefs[1].DecodedInt16LE.HasValue)
            {
                dto.FeedbackAddress = guidRefs[1].DecodedInt16LE.Value;
            }
        }
    }

    private static void ExtractTrackExits(TlvBlock block, TrainControllerTurntableConfig dto)
    {
        var nameTags = block.Tags
            .Where(t => t.Type == TagName2)
            .ToList();

        // With no name tags TrackExitsJson stays unset rather than becoming an empty array.
        if (nameTags.Count == 0)
        {
            return;
        }

        // Build BridgeExit array from the chained 0x2A name tags
        var exits = new List<TurntableTrackExitDto>();
        for (var i = 0; i < nameTags.Count; i++)
        {
            // Exits keep their tag index as position even when the name is empty, so disabled
            // exits still hold their slot.
            var name = nameTags[i].DecodedString;
            var exit = new TurntableTrackExitDto
            {
                Position = i,
                Enabled = !string.IsNullOrEmpty(name),
                Name = name
            };

            // Compute opposite exit (180° across the table)
            if (dto.MaxTracks > 0)
            {
                // Integer halving: with 6 tracks exit 1 maps to 4; with 5 tracks half is 2, so
                // exit 4 maps to 1.
                var halfCircle = dto.MaxTracks / 2;
                // The modulo keeps the result in range only while i stays below MaxTracks; with
                // more name tags than tracks it still wraps into range.
                exit.OppositePosition = (i + halfCircle) % dto.MaxTracks;
            }

            exits.Add(exit);
        }

        // Correlate GUID references with exits (0x2C tags follow interleaved)
        var guidTags = block.Tags
            .Where(t => t.Type == TagGuidRef)
            .ToList();

        // GUID tag 0 is the bridge, so tag i goes to exit i-1; the loop stops at whichever list
        // runs out first.
        for (var i = 1; i < guidTags.Count && i - 1 < exits.Count; i++)
        {
            // A GUID tag without a decoded string leaves that exit's element id null and does not
            // shift later pairings.
            if (guidTags[i].DecodedString != null)
            {
                exits[i - 1].TrackElementId = guidTags[i].DecodedString;
            }
        }

        dto.TrackExitsJson = JsonSerializer.Serialize(exits, JsonOptions);
    }
}
