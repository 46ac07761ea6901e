/*
 * Builds one entry of a description's make-up and checks it once at creation. Create requires
 * non-empty ids and a position of at least 1, and the three optional targets must agree with Kind.
 * After creation the entry does not change, because every property except OrganizationId has a
 * private setter and the class has no mutators.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// One entry of a TrainDescription: Position 1-based, exactly one of the mutually-exclusive
/// targets set to match Kind, and IsExcluded a plain toggle.
/// </summary>
public class TrainDescriptionEntry : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid TrainDescriptionId { get; private set; }
    public TrainDescriptionEntryKind Kind { get; private set; }
    public bool IsExcluded { get; private set; }
    /// <summary>1-based position.</summary>
    public int Position { get; private set; }
    /// <summary>Target: a specific rolling stock item.</summary>
    public Guid? RollingStockId { get; private set; }
    /// <summary>Target: a group.</summary>
    public Guid? GroupId { get; private set; }
    /// <summary>Target: a traction type.</summary>
    public TractionType? TractionType { get; private set; }

    private TrainDescriptionEntry() { }

    public static TrainDescriptionEntry Create(
        Guid organizationId,
        Guid trainDescriptionId,
        TrainDescriptionEntryKind kind,
        bool isExcluded,
        int position,
        Guid? rollingStockId = null,
        Guid? groupId = null,
        TractionType? tractionType = null)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (trainDescriptionId == Guid.Empty) throw new ArgumentException("TrainDescriptionId is required.", nameof(trainDescriptionId));
        // Position 0 or below throws ArgumentOutOfRangeException; duplicate positions within a
        // description are not checked here.
        if (position < 1) throw new ArgumentOutOfRangeException(nameof(position), position, "Position is 1-based.");

        // Counts how many of the three targets were supplied, so the switch below can demand
        // exactly one.
        var targetCount = (rollingStockId.HasValue ? 1 : 0)
                          + (groupId.HasValue ? 1 : 0)
                          + (tractionType.HasValue ? 1 : 0);
        // For example, Group with only groupId gives a count of 1 and matches; Group with both
        // groupId and rollingStockId gives 2 and fails; RollingStock with only groupId fails; any
        // kind not listed falls to the false arm.
        var targetMatches = kind switch
        {
            TrainDescriptionEntryKind.RollingStock => rollingStockId.HasValue && targetCount == 1,
            TrainDescriptionEntryKind.Group => groupId.HasValue && targetCount == 1,
            TrainDescriptionEntryKind.TractionType => tractionType.HasValue && targetCount == 1,
            _ => false,
        };
        // The exception names kind even when the target arguments are at fault.
        if (!targetMatches)
            throw new ArgumentException($"Entry of kind {kind} must set exactly its matching target.", nameof(kind));

        return new TrainDescriptionEntry
        {
            OrganizationId = organizationId,
            TrainDescriptionId = trainDescriptionId,
            Kind = kind,
            IsExcluded = isExcluded,
            Position = position,
            RollingStockId = rollingStockId,
            GroupId = groupId,
            TractionType = tractionType,
            CreatedAt = System.DateTime.UtcNow,
        };
    }
}
