/*
 * Domain event carrying a rolling stock and a decimal value. It is stamped with UTC time at
 * construction, and JSON deserialization also goes through the marked constructor.
 */
using NorraTia.SharedKernel;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Entities;

public class RollingStockValuatedEvent : IDomainEvent
{
    public RollingStock RollingStock { get; }
    public decimal NewValue { get; }
    public DateTime OccurredAt { get; }

    [JsonConstructor]
    public RollingStockValuatedEvent(RollingStock rollingStock, decimal newValue)
    {
        RollingStock = rollingStock;
        NewValue = newValue;
        OccurredAt = DateTime.UtcNow;
    }
}
