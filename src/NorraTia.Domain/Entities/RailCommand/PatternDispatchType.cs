/*
 * Defines the immutable building blocks of a dispatch pattern: slots, each holding one or more
 * selectors and a repeat range. PatternSlot checks its inputs in the constructor. PatternSelector
 * is built either through its factories, each of which sets a single field, or by JSON
 * deserialization through the parameterless constructor.
 */
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>An ordered pattern slot - matches one roster entry that satisfies ANY selector (ADR-0209).</summary>
public sealed record PatternSlot
{
    public IReadOnlyList<PatternSelector> Selectors { get; }
    public int MinOccurs { get; }
    public int? MaxOccurs { get; }

    public PatternSlot(IReadOnlyList<PatternSelector> selectors, int minOccurs, int? maxOccurs)
    {
        if (selectors is null || selectors.Count == 0)
            throw new ArgumentException("A pattern slot needs at least one selector.", nameof(selectors));
        if (minOccurs < 0)
            throw new ArgumentException("MinOccurs must be non-negative.", nameof(minOccurs));
        // A null MaxOccurs leaves the upper bound open. For example, min 1 with max null is
        // accepted, min 2 with max 1 throws, and min 0 is allowed.
        if (maxOccurs.HasValue && maxOccurs.Value < minOccurs)
            throw new ArgumentException("MaxOccurs must be >= MinOccurs.", nameof(maxOccurs));

        Selectors = selectors;
        MinOccurs = minOccurs;
        MaxOccurs = maxOccurs;
    }
}

/// <summary>A single selector in a pattern slot. Exactly one field should be set (ADR-0209).</summary>
public sealed record PatternSelector
{
    public Guid? RollingStockId { get; init; }
    public Guid? GroupId { get; init; }
    public TractionType? TractionType { get; init; }

    /// <summary>For JSON deserialization.</summary>
    [JsonConstructor]
    public PatternSelector()
    {
    }

    public static PatternSelector ForRollingStock(Guid rollingStockId) =>
        new() { RollingStockId = rollingStockId };

    public static PatternSelector ForGroup(Guid groupId) =>
        new() { GroupId = groupId };

    public static PatternSelector ForTraction(TractionType tractionType) =>
        new() { TractionType = tractionType };
}
