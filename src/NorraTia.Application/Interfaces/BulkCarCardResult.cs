namespace NorraTia.Application.Interfaces;

using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

/// <summary>
/// Result of creating car cards in bulk.
/// </summary>
public record BulkCarCardResult
{
    /// <summary>
    /// The shown code does not enforce that SuccessCount plus FailedCount equals this; check both
    /// counts against it.
    /// </summary>
    public int TotalRequested { get; init; }
    public int SuccessCount { get; init; }
    public int FailedCount { get; init; }
    /// <summary>
    /// Starts empty, so a run where every card fails returns an empty list, never null.
    /// </summary>
    public List<CarCard> CreatedCarCards { get; init; } = [];
    public List<BulkCarCardError> Errors { get; init; } = [];
}
