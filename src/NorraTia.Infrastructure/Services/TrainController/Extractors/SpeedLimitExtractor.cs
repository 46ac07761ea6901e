using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Extractors;

public class SpeedLimitExtractor
{
    private const string TargetClassName = "CRailroadBlock";

    /// <summary>
    /// Extract speed limit configurations from MFC parse context.
    /// </summary>
    public List<TrainControllerBlock> Extract(MfcParseContext context)
    {
        var results = new List<TrainControllerBlock>();

        // Filter blocks by target class and require Name tag
        var targetBlocks = context.Blocks
            .Where(b => b.NearestClass != null &&
                   b.NearestClass.ClassName == TargetClassName &&
                   !string.IsNullOrEmpty(b.DecodedName))
            .ToList();

        foreach (var block in targetBlocks)
        {
            // Check for Type 30 (f64 preferred) or Type 28 (fallback)
            var float64Tag = block.Tags.FirstOrDefault(t => t.Type == 30);
            // Only Type 28 tags decide the speeds; Type 30 is used only when no Type 28 tag
            // decodes to a value.
            var intTag = block.Tags.FirstOrDefault(t => t.Type == 28);

            // Skip if neither Type 30 nor Type 28 exists
            if (float64Tag == null && intTag == null)
                continue;

            var dto = new TrainControllerBlock
            {
                Name = block.DecodedName,
                TrainControllerUniqueId = block.GuidValue
            };

            // Get speed values from multiple Type 28 tags
            var speedTags = block.Tags.Where(t => t.Type == 28 && t.DecodedInt16LE.HasValue).ToList();

            if (speedTags.Count >= 2)
            {
                // Two Type 28 tags = separate direction speeds
                dto.SpeedDirection0 = speedTags[0].DecodedInt16LE;
                // With three or more Type 28 tags, only the first two are used.
                dto.SpeedDirection1 = speedTags[1].DecodedInt16LE;
            }
            else if (speedTags.Count == 1)
            {
                // Single Type 28 tag = both directions same
                dto.SpeedDirection0 = speedTags[0].DecodedInt16LE;
                // One decoded value is copied to both directions, e.g. 80 gives 80 for direction 0
                // and 80 for direction 1.
                dto.SpeedDirection1 = speedTags[0].DecodedInt16LE;
            }
            else if (float64Tag != null)
            {
                // Fall back to Type 30 if Type 28 tags unavailable or nullable
                if (float64Tag.DecodedFloat64.HasValue)
                {
                    // The cast truncates toward zero, so 79.9 becomes 79; a NaN or out-of-range
                    // double gives an unspecified int.
                    var speedValue = (int)float64Tag.DecodedFloat64.Value;
                    dto.SpeedDirection0 = speedValue;
                    dto.SpeedDirection1 = speedValue;
                }
            }

            // Extract RequestYellow from Type 20 tags
            var boolTags = block.Tags.Where(t => t.Type == 20 && t.RawData.Length >= 1).ToList();
            // Tags with empty data are filtered out above, so the first remaining Type 20 tag
            // always has a byte to read; without any, RequestYellow keeps its default.
            if (boolTags.Count > 0)
            {
                dto.RequestYellow = boolTags[0].RawData.Span[0] != 0;
            }

            // A block is still added with both speeds unset when its only speed tags fail to
            // decode.
            results.Add(dto);
        }

        return results;
    }
}
