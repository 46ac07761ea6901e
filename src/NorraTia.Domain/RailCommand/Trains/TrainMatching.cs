using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Trains;

/// <summary>
/// The concrete train a block's rolling stock actually forms. Each unit's
/// length/weight shows in the block's containment readout and can be
/// grouped into a <see cref="TrainDescription"/>.
/// </summary>
public sealed record TrainView
{
    /// <summary>
    /// Rolling stock in block-containment order — which universally reads as
    /// the train's head end. The locomotive is not forced to the front: a train
    /// pushing backwards, or running with a pusher, is validly any order.
    /// </summary>
    public IReadOnlyList<TrainViewUnit> Units { get; init; } = Array.Empty<TrainViewUnit>();

    /// <summary>
    /// The speed the occupying train is currently running, when known — not yet
    /// plumbed from projection.
    /// </summary>
    public int? CurrentSpeedMph { get; init; }

    /// <summary>Summed over units whose length is known; 0 when none are.</summary>
    public long TotalLengthMm => Units.Sum(u => (long)(u.LengthMm ?? 0));

    /// <summary>Summed over units whose weight is known; 0 when none are.</summary>
    public long TotalWeightKg => Units.Sum(u => (long)(u.WeightKg ?? 0));
}

/// <summary>One unit of a <see cref="TrainView"/>.</summary>
public sealed record TrainViewUnit
{
    /// <summary>
    /// This identifies the unit as rolling stock. Description entries match units by this id.
    /// </summary>
    public Guid RollingStockId { get; init; }

    /// <summary>The card's stored <see cref="CardSummaryView.TractionType"/>.</summary>
    public TractionType TractionType { get; init; }

    /// <summary>
    /// True when the unit carries <see cref="Constants.LocomotiveGroupName"/> —
    /// the convention that keeps manifest import (§1) one group assignment with
    /// no card lookup.
    /// </summary>
    public bool IsLocomotive { get; init; }

    /// <summary>
    /// Null means the length is unknown. Such a unit adds 0 to TotalLengthMm.
    /// </summary>
    public int? LengthMm { get; init; }

    /// <summary>
    /// Null means the weight is unknown. Such a unit adds 0 to TotalWeightKg.
    /// </summary>
    public int? WeightKg { get; init; }

    /// <summary>Every group the unit belongs to — describe-training picker color + initial badges.</summary>
    public IReadOnlySet<Guid> GroupIds { get; init; } = new HashSet<Guid>();
}

/// <summary>
/// Pre-fetched lookup indexes for pattern matching over many train views
/// (design §5). The caller loads these once per collection rather than per
/// entry — real training layouts carry hundreds of trains and block lengths are
/// folded over every candidate view.
/// </summary>
public sealed record TrainMatchContext
{
    /// <summary>Every description of the layout, for <see cref="TrainDescriptionPatternLine.ReferencedDescriptionId"/> resolution.</summary>
    public IReadOnlyDictionary<Guid, TrainDescription> DescriptionsById { get; init; }

    /// <summary>
    /// Each group → its CHILD GROUPS only (rolling stock lives in the preloaded
    /// <see cref="TrainView"/>), over layout <c>GroupMembership</c> rows
    /// <b>plus</b> any group still owned by a published
    /// <see cref="PresetGroup"/> — that bucket projects into no table, so a
    /// template preset group is invisible to an occupant-only walk. The owning
    /// layout's membership is authoritative; the preset publisher only supplies
    /// the preset's own children. Load once per collection.
    /// </summary>
    public IReadOnlyDictionary<Guid, IReadOnlyCollection<Guid>> GroupChildren { get; init; }
}
