/*
 * Turns each parsed block whose nearest class is a booster or booster-connection class into one
 * booster configuration. The name, id and address come from the block itself, and the electrical
 * settings come from typed tags. A setting is taken only when a tag of the expected type and
 * decoded form exists, so an absent tag leaves that property at its initial value.
 */
using System.Text.Json;
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Extractors;

public class BoosterConfigExtractor
{
    /// <summary>
    /// Ordinal comparison means a class name must match exactly, including case.
    /// </summary>
    private static readonly HashSet<string> TargetClasses = new(StringComparer.Ordinal)
    {
        "CBooster",
        "CBoosterConnection"
    };

    public List<TrainControllerBoosterConfig> Extract(MfcParseContext context)
    {
        var configs = new List<TrainControllerBoosterConfig>();

        // Output order follows the order of context.Blocks, with one config per matching block and
        // no de-duplication by id.
        var boosterBlocks = context.Blocks
            .Where(b => b.NearestClass != null && TargetClasses.Contains(b.NearestClass.ClassName))
            .ToList();

        foreach (var block in boosterBlocks)
        {
            var config = new TrainControllerBoosterConfig
            {
                Name = block.DecodedName ?? string.Empty,
                TrainControllerUniqueId = block.GuidValue,
                DccAddress = block.DccTag?.DecodedInt16LE
            };

            // Tag 0x1E: TripCurrentAmps (float64)
            var tripCurrentTag = block.Tags.FirstOrDefault(t =>
                t.Type == 0x1E && t.DecodedFloat64.HasValue);

            if (tripCurrentTag != null)
            {
                // Converting a double that is NaN, infinite or beyond the decimal range to decimal
                // throws OverflowException; such a value leaves the setting null.
                try
                {
                    config.TripCurrentAmps = (decimal)tripCurrentTag.DecodedFloat64!.Value;
                }
                catch (OverflowException)
                {
                }
            }

            // Tag 0x1C: TripTimeMs (int16 LE), AutoRetryCount (int16 LE)
            var int16Tags = block.Tags
                .Where(t => t.Type == 0x1C && t.DecodedInt16LE.HasValue)
                .ToList();

            // The 0x1C tags are assigned by position in block order. Tags without a decoded value
            // were already dropped, so they don't shift positions. With decoded values [500, 3],
            // TripTimeMs becomes 500 and AutoRetryCount becomes 3, while a lone tag sets only
            // TripTimeMs.
            if (int16Tags.Count >= 1)
            {
                config.TripTimeMs = int16Tags[0].DecodedInt16LE;
            }

            if (int16Tags.Count >= 2)
            {
                config.AutoRetryCount = int16Tags[1].DecodedInt16LE;
            }

            // Tag 0x14: AutoReset (bool)
            var boolTag = block.Tags.FirstOrDefault(t =>
                t.Type == 0x14 && t.RawData.Length >= 1);

            if (boolTag != null)
            {
                // Any nonzero first byte counts as true. Tags with no bytes were skipped by the
                // search, so a later 0x14 tag can supply the value.
                config.AutoReset = boolTag.RawData.Span[0] != 0;
            }

            // Tag 0x16: TrackSegmentIds (List<string>)
            var segmentTags = block.Tags
                .Where(t => t.Type == 0x16 && !string.IsNullOrEmpty(t.DecodedString))
                .Select(t => t.DecodedString!)
                .ToList();

            // The list and its JSON text are set together, and only when at least one non-empty
            // string exists. Otherwise both keep their initial values.
            if (segmentTags.Count > 0)
            {
                config.TrackSegmentIds = segmentTags;
                config.TrackSegmentsJson = JsonSerializer.Serialize(segmentTags);
            }

            configs.Add(config);
        }

        return configs;
    }
}
