/*
 * Maps each block whose nearest class is one of six loading or freight classes to a cargo
 * configuration. FreightType is set from the class name, and three static helpers then fill
 * weight, boolean flags and strings, each reading one tag type. A helper writes a property only
 * when the matching tag exists at the expected position and holds usable data, so missing tags
 * leave initial values in place.
 */
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Extractors;

public class CargoExtractor
{
    private static readonly HashSet<string> TargetClasses = new(StringComparer.Ordinal)
    {
        "CRailroadLoadingFreight",
        "CLoadingSymbol",
        "CLoadingManagerConnection",
        "CLoadingFreightConnection",
        "CLoadingListSystemItem",
        "CLoadingListUserItem"
    };

    private const byte TagBoolFlags = 0x14;
    private const byte TagStringValue = 0x1A;
    private const byte TagFloatValue = 0x1E;

    public List<TrainControllerCargoConfig> Extract(MfcParseContext context)
    {
        var configs = new List<TrainControllerCargoConfig>();

        foreach (var block in context.Blocks.Where(b => b.NearestClass != null && TargetClasses.Contains(b.NearestClass.ClassName)).ToList())
        {
            var className = block.NearestClass!.ClassName;

            // Each class name maps to a fixed FreightType label; for example, CLoadingSymbol
            // becomes Symbol.
            var dto = new TrainControllerCargoConfig
            {
                Name = block.DecodedName ?? string.Empty,
                TrainControllerUniqueId = block.GuidValue,
                FreightType = className switch
                {
                    "CRailroadLoadingFreight" => "Freight",
                    "CLoadingSymbol" => "Symbol",
                    "CLoadingManagerConnection" => "Manager",
                    "CLoadingFreightConnection" => "FreightConnection",
                    "CLoadingListSystemItem" => "SystemItem",
                    "CLoadingListUserItem" => "UserItem",
                    _ => "Unknown"
                }
            };

            ExtractWeight(block, dto);
            ExtractBooleanFlags(block, dto);
            ExtractStringValues(block, dto);

            configs.Add(dto);
        }

        return configs;
    }

    private static void ExtractWeight(TlvBlock block, TrainControllerCargoConfig dto)
    {
        // Only the first 0x1E tag is read. If it has no decoded float, the weight stays unset even
        // when a later 0x1E tag has one.
        var weight = block.Tags.FirstOrDefault(t => t.Type == TagFloatValue)?.DecodedFloat64;

        if (weight.HasValue)
        {
            // A NaN, infinite or out-of-range double makes this decimal cast throw; such a value
            // leaves the weight unset.
            try
            {
                dto.Weight = (decimal)weight.Value;
            }
            catch (OverflowException)
            {
            }
        }
    }

    private static void ExtractBooleanFlags(TlvBlock block, TrainControllerCargoConfig dto)
    {
        // Flags are assigned by position among the 0x14 tags: the first sets Mixable, the second
        // IsPassenger and the third IsFuel. A tag with no bytes still takes its slot, so with tags
        // [empty, 01] Mixable stays unset and IsPassenger becomes true.
        var boolTags = block.Tags.Where(t => t.Type == TagBoolFlags).ToList();

        // Tag 0x14[0]: Mixable
        if (boolTags.Count >= 1 && boolTags[0].RawData.Length >= 1)
        {
            dto.Mixable = boolTags[0].RawData.Span[0] != 0;
        }

        // Tag 0x14[1]: IsPassenger
        if (boolTags.Count >= 2 && boolTags[1].RawData.Length >= 1)
        {
            dto.IsPassenger = boolTags[1].RawData.Span[0] != 0;
        }

        // Tag 0x14[2]: IsFuel
        if (boolTags.Count >= 3 && boolTags[2].RawData.Length >= 1)
        {
            dto.IsFuel = boolTags[2].RawData.Span[0] != 0;
        }
    }

    private static void ExtractStringValues(TlvBlock block, TrainControllerCargoConfig dto)
    {
        // The first 0x1A tag is never read here. Activity and LoadingPointName come from the
        // second and third tags, and a null or empty string at either position leaves that
        // property unset.
        var stringTags = block.Tags.Where(t => t.Type == TagStringValue).ToList();

        // Tag 0x1A[1]: Activity
        if (stringTags.Count >= 2 && !string.IsNullOrEmpty(stringTags[1].DecodedString))
        {
            dto.Activity = stringTags[1].DecodedString;
        }

        // Tag 0x1A[2]: LoadingPointName
        if (stringTags.Count >= 3 && !string.IsNullOrEmpty(stringTags[2].DecodedString))
        {
            dto.LoadingPointName = stringTags[2].DecodedString;
        }
    }
}
