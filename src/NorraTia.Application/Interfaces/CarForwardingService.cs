/*
 * Declares init-only records that carry car-forwarding data: a car card with its current waybill,
 * the result of per-diem processing with its per-car charges, the status of a foreign car on the
 * layout, and summary counts.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Car with its current waybill details
/// </summary>
public record CarCardWithWaybill
{
    /// <summary>
    /// This is the only required member; the waybill-related members below are optional and default
    /// to null, or false for IsReadyForPickup.
    /// </summary>
    public required CarCard CarCard { get; init; }
    public Waybill? CurrentWaybill { get; init; }
    public string? DestinationName { get; init; }
    public string? Commodity { get; init; }
    public bool IsReadyForPickup { get; init; }
}

/// <summary>
/// Result of per-diem processing
/// </summary>
public record PerDiemResult
{
    public bool Success { get; init; }
    public int CarsProcessed { get; init; }
    public decimal TotalCharges { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it even when no charge
    /// was added.
    /// </summary>
    public List<PerDiemCharge> Charges { get; init; } = new();
}

/// <summary>
/// Individual per-diem charge record
/// </summary>
public record PerDiemCharge
{
    /// <summary>
    /// All six members are required, so a charge can only be created with every value set in the
    /// object initializer.
    /// </summary>
    public required Guid CarCardId { get; init; }
    public required string ReportingMarks { get; init; }
    public required string HomeRoad { get; init; }
    public required int DaysOnLayout { get; init; }
    public required decimal DailyRate { get; init; }
    /// <summary>
    /// Set on its own: the record neither computes this from DaysOnLayout and DailyRate nor checks
    /// it against them.
    /// </summary>
    public required decimal TotalCharge { get; init; }
}

/// <summary>
/// Status of a foreign car on layout
/// </summary>
public record ForeignCarStatus
{
    public required Guid CarCardId { get; init; }
    public required string ReportingMarks { get; init; }
    public required string HomeRoad { get; init; }
    public required string CurrentLocation { get; init; }
    public required int DaysOnLayout { get; init; }
    public required decimal AccumulatedCharges { get; init; }
    /// <summary>
    /// Nullable, so a missing step number or load state stays distinct from zero or false.
    /// </summary>
    public int? CurrentStepNumber { get; init; }
    public bool? IsLoaded { get; init; }
}

/// <summary>
/// Forwarding statistics
/// </summary>
public record CarForwardingStats
{
    /// <summary>
    /// None of these members is required; any count left out of the initializer is 0.
    /// </summary>
    public int TotalCarCards { get; init; }
    public int ActiveCars { get; init; }
    public int CarsInTransit { get; init; }
    public int CarsAtIndustries { get; init; }
    public int CarsReadyForPickup { get; init; }
    public int BadOrderCars { get; init; }
    public int ForeignCars { get; init; }
    public decimal TotalPerDiemCharges { get; init; }
    public int WaybillsInProgress { get; init; }
    public int WaybillsCompletedToday { get; init; }
}
