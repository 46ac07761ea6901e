/*
 * Builds one cabinet configuration per block whose nearest class is one of four cabinet classes.
 * For each block, three static helpers are called in turn to fill a route table, signal
 * assignments and an approach-locking flag, with route tables and assignments stored as JSON text.
 * Nesting comes from byte offsets: a block counts as a child when it starts after the parent
 * starts and ends no later than the parent ends. Tags of the same type are paired by position in
 * the tag list, so the i-th reference goes with the i-th name and the i-th priority.
 */
using System.Text.Json;
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Extractors;

public class CabinetExtractor
{
    private static readonly HashSet<string> TargetClasses = new(StringComparer.Ordinal)
    {
        "CCabinet",
        "CCabinetBlock",
        "CCabinetRoute",
        "CCabinetTable"
    };

    private const byte GuidRefTag = 0x16;
    private const byte SecondaryNameTag = 0x2A;
    private const byte Int16Tag = 0x1C;
    private const byte BoolTag = 0x14;

    public List<TrainControllerCabinetConfig> Extract(MfcParseContext context)
    {
        var configs = new List<TrainControllerCabinetConfig>();

        // CCabinetRoute blocks are included here too, so each route block yields its own config
        // besides appearing inside a parent's route table.
        var cabinetBlocks = context.Blocks
            .Where(b => b.NearestClass != null && TargetClasses.Contains(b.NearestClass.ClassName))
            .ToList();

        // Also collect CCabinetRoute blocks for signal context
        var routeBlocks = context.Blocks
            .Where(b => b.NearestClass?.ClassName == "CCabinetRoute")
            .ToList();

        foreach (var block in cabinetBlocks)
        {
            var config = new TrainControllerCabinetConfig
            {
                Name = block.DecodedName ?? string.Empty,
                TrainControllerUniqueId = block.GuidValue
            };

            // --- Route Table Entries ---
            ExtractRouteTable(block, context, config);

            // --- Signal Assignments ---
            ExtractSignalAssignments(block, routeBlocks, config);

            // --- Approach Locking ---
            ExtractApproachLocking(block, config);

            configs.Add(config);
        }

        return configs;
    }

    /// <summary>
    /// Writes RouteTableJson from this block's own 0x16 tags or, when it has none, from nested
    /// CCabinetRoute blocks. If neither exists, the property is left untouched.
    /// </summary>
    private static void ExtractRouteTable(TlvBlock block, MfcParseContext context, TrainControllerCabinetConfig dto)
    {
        // Tag 0x16 (GuidRef) entries within this block are route id references
        var guidRefTags = block.Tags.Where(t => t.Type == GuidRefTag).ToList();

        // Tag 0x2A (SecondaryNameTag) entries are route names
        var secondaryTags = block.Tags.Where(t => t.Type == SecondaryNameTag).ToList();

        // Tag 0x1C entries are priority values
        var int16Tags = block.Tags.Where(t => t.Type == Int16Tag).ToList();

        if (guidRefTags.Count == 0)
        {
            // No inline route entries — look for child CCabinetRoute blocks
            var childRouteBlocks = context.Blocks
                .Where(b => b.NearestClass?.ClassName == "CCabinetRoute"
                         && b.StartOffset > block.StartOffset
                         && b.EndOffset <= block.EndOffset)
                .ToList();

            if (childRouteBlocks.Count == 0) return;

            var childEntries = new List<CabinetRouteEntryDto>();

            for (int i = 0; i < childRouteBlocks.Count; i++)
            {
                var childBlock = childRouteBlocks[i];
                var childInt16Tag = childBlock.Tags.FirstOrDefault(t => t.Type == Int16Tag);

                childEntries.Add(new CabinetRouteEntryDto
                {
                    RouteId = childBlock.GuidValue,
                    RouteName = childBlock.DecodedName ?? string.Empty,
                    Priority = childInt16Tag?.DecodedInt16LE ?? i
                });
            }

            dto.RouteTableJson = JsonSerializer.Serialize(childEntries);
            return;
        }

        // Build entries from GuidRef tags with matched priorities and secondary names
        var entries = new List<CabinetRouteEntryDto>();
        // The counts of names and priorities may differ from the reference count. Missing slots
        // fall back to an empty name and to the index as priority.
        for (int i = 0; i < guidRefTags.Count; i++)
        {
            // Here RouteId is the tag's decoded string and may be null, whereas child entries use
            // the block's GuidValue.
            var routeId = guidRefTags[i].DecodedString;
            var routeName = i < secondaryTags.Count ? secondaryTags[i].DecodedString : null;
            // Example: with three references and two 0x1C tags decoding to 10 and 20, the
            // priorities are 10, 20 and 2.
            int priority = i < int16Tags.Count ? int16Tags[i].DecodedInt16LE ?? i : i;

            entries.Add(new CabinetRouteEntryDto
            {
                RouteId = routeId,
                RouteName = routeName ?? string.Empty,
                Priority = priority
            });
        }

        dto.RouteTableJson = JsonSerializer.Serialize(entries);
    }

    /// <summary>
    /// Collects assignments from the block's own 0x16 tags when it is a route, and from nested
    /// route blocks when it is a CCabinet or CCabinetTable. A CCabinetBlock matches neither branch,
    /// so it gets no assignments.
    /// </summary>
    private static void ExtractSignalAssignments(TlvBlock block, List<TlvBlock> routeBlocks, TrainControllerCabinetConfig dto)
    {
        var assignments = new List<CabinetSignalAssignmentDto>();

        // Signal element references are carried as GuidRef tags in the cabinet block area
        var guidRefTags = block.Tags.Where(t => t.Type == GuidRefTag).ToList();
        var sigNameTags = block.Tags.Where(t => t.Type == SecondaryNameTag).ToList();

        if (block.NearestClass?.ClassName == "CCabinetRoute" && guidRefTags.Count > 0)
        {
            // Route-specific signal assignments: Entry, Exit, Distant
            for (int i = 0; i < guidRefTags.Count; i++)
            {
                // Position fixes the role: the first reference is Entry, the second Exit and every
                // later one Distant. Four references give Entry, Exit, Distant, Distant.
                var assignmentType = i switch
                {
                    0 => "Entry",
                    1 => "Exit",
                    _ => "Distant"
                };

                assignments.Add(new CabinetSignalAssignmentDto
                {
                    SignalElementId = guidRefTags[i].DecodedString,
                    SignalName = i < sigNameTags.Count ? sigNameTags[i].DecodedString : null,
                    AssignmentType = assignmentType
                });
            }
        }

        // For CCabinet/CCabinetTable blocks, find child route signal references
        if (block.NearestClass?.ClassName is "CCabinet" or "CCabinetTable")
        {
            var childRouteBlocks = routeBlocks
                .Where(rb => rb.StartOffset > block.StartOffset && rb.EndOffset <= block.EndOffset)
                .ToList();

            foreach (var childBlock in childRouteBlocks)
            {
                var childGuidRefTags = childBlock.Tags.Where(t => t.Type == GuidRefTag).ToList();
                var childSigNameTags = childBlock.Tags.Where(t => t.Type == SecondaryNameTag).ToList();

                // Indexing restarts at zero for each child route, so each child's first reference
                // is again Entry.
                for (int i = 0; i < childGuidRefTags.Count; i++)
                {
                    var assignmentType = i switch
                    {
                        0 => "Entry",
                        1 => "Exit",
                        _ => "Distant"
                    };

                    assignments.Add(new CabinetSignalAssignmentDto
                    {
                        SignalElementId = childGuidRefTags[i].DecodedString,
                        SignalName = i < childSigNameTags.Count ? childSigNameTags[i].DecodedString : null,
                        AssignmentType = assignmentType
                    });
                }
            }
        }

        // When nothing was found, SignalAssignmentsJson keeps its initial value instead of
        // becoming an empty JSON array.
        if (assignments.Count > 0)
        {
            dto.SignalAssignmentsJson = JsonSerializer.Serialize(assignments);
        }
    }

    /// <summary>
    /// Only the first 0x14 tag is considered. If it has no bytes, the flag stays unset even when a
    /// later 0x14 tag carries data.
    /// </summary>
    private static void ExtractApproachLocking(TlvBlock block, TrainControllerCabinetConfig dto)
    {
        // Tag 0x14 (BoolFlags) may indicate approach locking state
        var boolTag = block.Tags.FirstOrDefault(t => t.Type == BoolTag);

        if (boolTag != null)
        {
            if (boolTag.RawData.Length > 0)
            {
                dto.ApproachLocking = boolTag.RawData.Span[0] != 0;
            }
        }
    }
}
