/*
 * Domain event pairing a rolling stock with a vision analysis result. OccurredAt is not a
 * constructor parameter, so an event rebuilt by JSON deserialization gets the time of
 * deserialization, not the original time.
 */
using NorraTia.SharedKernel;
using System.Text.Json.Serialization;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Domain.Entities;

public class RollingStockAnalyzedEvent : IDomainEvent
{
    public RollingStock RollingStock { get; }
    public VisionAnalysisResult Results { get; }
    public DateTime OccurredAt { get; }

    [JsonConstructor]
    public RollingStockAnalyzedEvent(RollingStock rollingStock, VisionAnalysisResult results)
    {
        RollingStock = rollingStock;
        Results = results;
        OccurredAt = DateTime.UtcNow;
    }
}
