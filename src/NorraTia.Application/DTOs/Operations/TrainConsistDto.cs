/*
 * Describes a train's make-up: totals for cars, locomotives, length, weight and tonnage, the order
 * of destination blocks, and one entry per car or locomotive. Each entry carries its position in
 * the train. The totals are stored values, not sums over Cars, so they must be set together with
 * that list.
 */
namespace NorraTia.Application.DTOs.Operations;

/// <summary>Represents a train's consist (composition).</summary>
public class TrainConsistDto
{
    public Guid TrainId { get; set; }
    public string TrainName { get; set; } = string.Empty;
    public int TotalCars { get; set; }
    public int LocomotiveCount { get; set; }
    public decimal TotalLengthFeet { get; set; }
    /// <summary>
    /// Weight is an int of pounds, separate from the decimal TotalTonnage; neither is derived from
    /// the other here.
    /// </summary>
    public int TotalWeightLbs { get; set; }
    public decimal TotalTonnage { get; set; }
    public List<string> BlockOrder { get; set; } = [];
    public List<ConsistEntryDto> Cars { get; set; } = [];
}

/// <summary>A single car within a train's consist.</summary>
public class ConsistEntryDto
{
    public Guid CarCardId { get; set; }
    public string ReportingMarks { get; set; } = string.Empty;
    /// <summary>
    /// Orders entries within the train; the class does not check that positions are unique or
    /// contiguous.
    /// </summary>
    public int Position { get; set; }
    public bool IsLocomotive { get; set; }
    public string AarCarType { get; set; } = string.Empty;
    public string CarTypeDescription { get; set; } = string.Empty;
    public bool IsLoaded { get; set; }
    public bool IsHazmat { get; set; }
    public string DestinationBlock { get; set; } = string.Empty;
    public string Commodity { get; set; } = string.Empty;
    public decimal LengthFeet { get; set; }
    public int WeightLbs { get; set; }
    public string PickupLocation { get; set; } = string.Empty;
    public string DestinationLocation { get; set; } = string.Empty;
}
