/*
 * Records one leg of a passenger trip as a row: Create checks the leg's position and rider count,
 * stores the mode as its member-name string, and starts every leg in the Planned status. The class
 * has no method that changes a leg after Create.
 */
namespace NorraTia.Domain.Entities.Economy;

using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// Ordered leg of a passenger trip with ridership + posted fare/revenue
/// (REFACTORING_SPEC §6.12).
/// </summary>
public class PassengerLeg : BaseEntity, IModelerOverrideEntity
{
    public Guid PassengerTripId { get; private set; }
    public int LegOrder { get; private set; }
    public Guid FromNodeId { get; private set; }
    public Guid ToNodeId { get; private set; }
    public string Mode { get; private set; } = string.Empty;       // EconomyMode
    public Guid? CarrierId { get; private set; }
    public int RidershipCount { get; private set; }
    public decimal? PostedFare { get; private set; }
    /// <summary>
    /// Revenue is held as a whole count of micro-cents, while PostedFare is a decimal; both stay
    /// null when the caller passes none.
    /// </summary>
    public long? PostedRevenueMicroCents { get; private set; }
    public string Status { get; private set; } = string.Empty;     // PassengerLegStatus
    public Guid? OrganizationId { get; private set; }

    private PassengerLeg() { } // EF Core

    public static PassengerLeg Create(Guid passengerTripId, int legOrder, Guid fromNodeId, Guid toNodeId,
        EconomyMode mode, Guid? carrierId, int ridershipCount, decimal? postedFare, long? postedRevenueMicroCents)
    {
        // LegOrder must be 1 or more; nothing here checks for gaps or repeats among a trip's legs.
        if (legOrder <= 0) throw new ArgumentException("LegOrder must be positive", nameof(legOrder));
        // A leg with zero riders is rejected, so every stored leg carries at least one passenger.
        if (ridershipCount <= 0) throw new ArgumentException("RidershipCount must be positive", nameof(ridershipCount));

        return new PassengerLeg
        {
            PassengerTripId = passengerTripId,
            LegOrder = legOrder,
            FromNodeId = fromNodeId,
            ToNodeId = toNodeId,
            Mode = mode.ToString(),
            CarrierId = carrierId,
            RidershipCount = ridershipCount,
            PostedFare = postedFare,
            PostedRevenueMicroCents = postedRevenueMicroCents,
            Status = PassengerLegStatus.Planned.ToString(),
            CreatedAt = DateTime.UtcNow
        };
    }
}
