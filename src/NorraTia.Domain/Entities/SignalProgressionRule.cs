/*
 * Stores one progression rule of a signaling system: when the next signal shows a given aspect,
 * the rule names the aspect that results, optionally qualified by diverging route, head count and
 * blocks ahead. Instances come only from Create or the private constructor, and with private
 * setters and no mutating methods, a rule keeps the values Create checked.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Defines, within one <see cref="SignalingSystem"/>, which resulting aspect a given
/// sighted (next) aspect produces.
/// <br/>
/// Related entity: <see cref="PrototypeSignalAspect"/>
/// Ownership: a <see cref="SignalingSystem"/> is its aggregate root.
/// </summary>
public class SignalProgressionRule : BaseEntity
{
    public Guid SignalingSystemId { get; private set; }
    public virtual SignalingSystem SignalingSystem { get; private set; } = null!;

    /// <summary>
    /// Create checks the next and resulting aspect IDs only for being non-empty.
    /// </summary>
    public Guid NextSignalAspectId { get; private set; }
    public virtual PrototypeSignalAspect NextSignalAspect { get; private set; } = null!;

    public Guid ResultingAspectId { get; private set; }
    public virtual PrototypeSignalAspect ResultingAspect { get; private set; } = null!;
    
    public bool IsDivergingRoute { get; private set; }
    public bool RequiresMultipleHeads { get; private set; }
    public string? DivergingSpeedClass { get; private set; } // e.g. "p7_16"
    public int? MinNumberOfHeads { get; private set; }       // e.g. 4
    
    /// <summary>
    /// The initializer gives 1, the same lower bound Create enforces, so an omitted argument and a
    /// fresh instance agree.
    /// </summary>
    public int MinimumBlocksAhead { get; private set; } = 1;
    public string? Notes { get; private set; }

    // EF Core constructor
    private SignalProgressionRule() : base() { }

    /// <summary>
    /// Checks run in parameter order and throw ArgumentException naming the first failing
    /// parameter, so with an empty signalingSystemId and minimumBlocksAhead 0 only the ID error is
    /// reported.
    /// </summary>
    public static SignalProgressionRule Create(
        Guid signalingSystemId,
        Guid nextSignalAspectId,
        Guid resultingAspectId,
        bool isDivergingRoute = false,
        bool requiresMultipleHeads = false,
        int minimumBlocksAhead = 1,
        string? notes = null,
        string? divergingSpeedClass = null,
        int? minNumberOfHeads = null)
    {
        if (signalingSystemId == Guid.Empty)
            throw new ArgumentException("Signaling system ID is required", nameof(signalingSystemId));

        if (nextSignalAspectId == Guid.Empty)
            throw new ArgumentException("Next signal aspect ID is required", nameof(nextSignalAspectId));

        if (resultingAspectId == Guid.Empty)
            throw new ArgumentException("Resulting aspect ID is required", nameof(resultingAspectId));

        if (minimumBlocksAhead < 1)
            throw new ArgumentException("Minimum blocks ahead must be at least 1", nameof(minimumBlocksAhead));

        // A null head count means no minimum and skips the check; 4 passes, while 0 or below
        // throws.
        if (minNumberOfHeads.HasValue && minNumberOfHeads.Value < 1)
            throw new ArgumentException("Minimum number of heads must be at least 1", nameof(minNumberOfHeads));

        // Notes, DivergingSpeedClass and the flags are stored as given, without trimming or
        // checks.
        return new SignalProgressionRule
        {
            SignalingSystemId = signalingSystemId,
            NextSignalAspectId = nextSignalAspectId,
            ResultingAspectId = resultingAspectId,
            IsDivergingRoute = isDivergingRoute,
            RequiresMultipleHeads = requiresMultipleHeads,
            MinimumBlocksAhead = minimumBlocksAhead,
            Notes = notes,
            DivergingSpeedClass = divergingSpeedClass,
            MinNumberOfHeads = minNumberOfHeads,
            CreatedAt = DateTime.UtcNow
        };
    }
}
