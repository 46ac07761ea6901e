/*
 * Domain event that names a rolling stock and its organization by Guid rather than carrying the
 * entity. Its UTC timestamp is set at construction, and also at deserialization.
 */
using System.Text.Json.Serialization;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class RollingStockPhysicsRecomputeRequestedEvent : IDomainEvent
{
    public Guid RollingStockId { get; }
    public Guid OrganizationId { get; }
    public DateTime OccurredAt { get; }

    [JsonConstructor]
    public RollingStockPhysicsRecomputeRequestedEvent(Guid rollingStockId, Guid organizationId)
    {
        RollingStockId = rollingStockId;
        OrganizationId = organizationId;
        OccurredAt = DateTime.UtcNow;
    }
}
