/*
 * Places one operations location at a numbered position on an operations route and holds the work
 * rules for that stop. The rules say whether pickups and drops are allowed and set optional
 * car-count and length limits. Create checks the ids and position, and SetWorkRules changes the
 * rules.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class OperationsRouteLocation : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid OperationsRouteId { get; private set; }
    public int Sequence { get; private set; }
    public Guid OperationsLocationId { get; private set; }
    /// <summary>
    /// Both flags start true, so a new stop allows pickups and drops until SetWorkRules says
    /// otherwise.
    /// </summary>
    public bool AllowPickup { get; private set; } = true;
    public bool AllowDrop { get; private set; } = true;
    public int? MaxCars { get; private set; }
    public int? MaxLengthMm { get; private set; }

    private OperationsRouteLocation() { }

    public static OperationsRouteLocation Create(
        Guid organizationId,
        Guid operationsRouteId,
        int sequence,
        Guid operationsLocationId)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (operationsRouteId == Guid.Empty) throw new ArgumentException("OperationsRouteId is required.", nameof(operationsRouteId));
        // Zero is a valid first position, and only negatives are rejected. Duplicate positions on
        // a route are not checked here.
        if (sequence < 0) throw new ArgumentException("Sequence must be non-negative.", nameof(sequence));
        if (operationsLocationId == Guid.Empty) throw new ArgumentException("OperationsLocationId is required.", nameof(operationsLocationId));

        return new OperationsRouteLocation
        {
            OrganizationId = organizationId,
            OperationsRouteId = operationsRouteId,
            Sequence = sequence,
            OperationsLocationId = operationsLocationId,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetWorkRules(bool allowPickup, bool allowDrop, int? maxCars, int? maxLengthMm)
    {
        // Null means no limit, and any set limit must be at least 1, so 0 throws and 1 passes.
        // Both limits are checked before anything is assigned, so a rejected call changes nothing.
        if (maxCars.HasValue && maxCars.Value < 1) throw new ArgumentException("MaxCars must be >= 1.", nameof(maxCars));
        if (maxLengthMm.HasValue && maxLengthMm.Value < 1) throw new ArgumentException("MaxLengthMm must be >= 1.", nameof(maxLengthMm));
        AllowPickup = allowPickup;
        AllowDrop = allowDrop;
        MaxCars = maxCars;
        MaxLengthMm = maxLengthMm;
        UpdatedAt = DateTime.UtcNow;
    }
}
