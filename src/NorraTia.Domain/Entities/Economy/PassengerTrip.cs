/*
 * Holds one passenger trip between two population centers. Create checks the endpoints and rider
 * count, then starts the trip Planned with no player involvement and no retention date.
 * SetPlayerInvolvement later records the involvement level. The retention date is kept only while
 * involvement is None, so any other level clears it.
 */
namespace NorraTia.Domain.Entities.Economy;

using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// A passenger itinerary (REFACTORING_SPEC §6.12). Transient-by-filter:
/// CreatedSimDate + RetentionEffectiveDate are the engine's own purge
/// predicate.
/// </summary>
public class PassengerTrip : BaseEntity, IModelerOverrideEntity
{
    public Guid OriginPopulationCenterId { get; private set; }
    public Guid DestinationPopulationCenterId { get; private set; }
    public int RidershipCount { get; private set; }
    public string ServiceType { get; private set; } = string.Empty; // PassengerServiceType
    public DateTime CreatedSimDate { get; private set; }
    public string Status { get; private set; } = string.Empty;      // PassengerTripStatus
    /// <summary>
    /// Stored as the integer value of the PlayerInvolvement enum, whereas Status and ServiceType
    /// keep member names.
    /// </summary>
    public int PlayerInvolvement { get; private set; }
    public DateTime? RetentionEffectiveDate { get; private set; }
    public Guid? OrganizationId { get; private set; }

    private PassengerTrip() { } // EF Core

    public static PassengerTrip Create(Guid originPopulationCenterId, Guid destinationPopulationCenterId,
        int ridershipCount, PassengerServiceType serviceType, DateTime createdSimDate)
    {
        // A trip whose origin equals its destination is rejected, and the error names the
        // destination parameter.
        if (originPopulationCenterId == destinationPopulationCenterId) throw new ArgumentException("Origin and destination must differ", nameof(destinationPopulationCenterId));
        if (ridershipCount <= 0) throw new ArgumentException("RidershipCount must be positive", nameof(ridershipCount));

        return new PassengerTrip
        {
            OriginPopulationCenterId = originPopulationCenterId,
            DestinationPopulationCenterId = destinationPopulationCenterId,
            RidershipCount = ridershipCount,
            ServiceType = serviceType.ToString(),
            CreatedSimDate = createdSimDate,
            Status = PassengerTripStatus.Planned.ToString(),
            PlayerInvolvement = (int)NorraTia.Domain.Enums.PlayerInvolvement.None,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetPlayerInvolvement(NorraTia.Domain.Enums.PlayerInvolvement involvement, DateTime? retentionEffectiveDate)
    {
        PlayerInvolvement = (int)involvement;
        // Passing a level other than None stores null and drops any date set earlier, even when a
        // date is supplied. Passing None keeps the given date, which may itself be null.
        RetentionEffectiveDate = involvement == NorraTia.Domain.Enums.PlayerInvolvement.None ? retentionEffectiveDate : null;
        UpdatedAt = DateTime.UtcNow;
    }
}
