/*
 * Domain event holding a rolling stock and the UTC time of construction; JSON deserialization
 * through the marked constructor also stamps the current time.
 */
using NorraTia.SharedKernel;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Entities;

public class RollingStockCreatedEvent : IDomainEvent
{
    public RollingStock RollingStock { get; }
    public DateTime OccurredAt { get; }

    [JsonConstructor]
    public RollingStockCreatedEvent(RollingStock rollingStock)
    {
        RollingStock = rollingStock;
        OccurredAt = DateTime.UtcNow;
    }
}
