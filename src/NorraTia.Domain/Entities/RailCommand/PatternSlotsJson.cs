using System.Text.Json;
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Serializes a pattern's mixed-slot configuration (<see cref="PatternSlot"/> list) to and from the
/// JSON stored in the <c>RollingStockPattern.RequiredItemSlotsJson</c> column. JSON rather than
/// child tables: the shape is small, read as a whole, and the only query path is to load the
/// pattern and expand it in memory (see <see cref="PatternSlot"/>).
/// </summary>
public static class PatternSlotsJson
{
    /// <summary>
    /// Camel-case names on write with case-insensitive matching on read, so stored JSON written by
    /// hand or with other casing still binds. Enums are stored as names, so renaming a TractionType
    /// member orphans stored values.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// MaxOccurs is nullable and is omitted from the JSON when null, which means no upper bound.
    /// </summary>
    private sealed record SlotDto(
        List<SelectorDto> Selectors,
        int MinOccurs,
        int? MaxOccurs);

    private sealed record SelectorDto(
        Guid? RollingStockId,
        Guid? GroupId,
        TractionType? TractionType);

    public static string Write(IReadOnlyList<PatternSlot> slots)
    {
        // Copies every slot and selector as given; the empty-selector and bad-bounds filtering
        // happens only in Read, so a list written here can shrink on the way back.
        var dto = slots.Select(s => new SlotDto(
            s.Selectors.Select(x => new SelectorDto(x.RollingStockId, x.GroupId, x.TractionType)).ToList(),
            s.MinOccurs,
            s.MaxOccurs)).ToList();
        return JsonSerializer.Serialize(dto, Options);
    }

    /// <summary>
    /// Parses stored JSON. Empty/null input, or malformed JSON, yields an empty list: the column is
    /// system-written, so a parse failure is treated as "no slots" rather than a fault.
    /// </summary>
    public static IReadOnlyList<PatternSlot> Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<PatternSlot>();

        try
        {
            var dto = JsonSerializer.Deserialize<List<SlotDto>>(json, Options);
            if (dto is null)
                return Array.Empty<PatternSlot>();

            var result = new List<PatternSlot>(dto.Count);
            foreach (var d in dto)
            {
                // A selector with no id and no traction type matches nothing and is discarded; a
                // missing Selectors array counts as empty.
                var selectors = (d.Selectors ?? [])
                    .Where(x => x.RollingStockId.HasValue || x.GroupId.HasValue || x.TractionType.HasValue)
                    .Select(x => new PatternSelector
                    {
                        RollingStockId = x.RollingStockId,
                        GroupId = x.GroupId,
                        TractionType = x.TractionType
                    })
                    .ToList();
                if (selectors.Count == 0)
                    continue; // a slot with no selectors has nothing to match anything — drop it

                // A negative minimum is clamped to zero; for example MinOccurs -2 with MaxOccurs 3
                // reads back as 0..3.
                var min = Math.Max(0, d.MinOccurs);
                // The check runs against the clamped minimum, so MinOccurs -5 with MaxOccurs 0 is
                // kept as 0..0, but MinOccurs 4 with MaxOccurs 2 is dropped.
                if (d.MaxOccurs is { } max && max < min)
                    continue; // malformed bounds

                result.Add(new PatternSlot(selectors, min, d.MaxOccurs));
            }
            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<PatternSlot>();
        }
    }
}
