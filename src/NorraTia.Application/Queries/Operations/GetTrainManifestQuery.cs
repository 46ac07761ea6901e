/*
 * Carries the request for one train's manifest and the shape of its answer. The query names the
 * train and the layout it must belong to. The result holds a success flag with an error message,
 * train-level totals, an optional power figure and one row per car. The handler fills the result
 * by walking the cars once and adding each car's weight and length to the totals.
 */
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

public class GetTrainManifestQuery : IQuery<GetTrainManifestResult>
{
    public Guid TrainId { get; set; }
    public Guid LayoutId { get; set; } // For security boundary
}

public class GetTrainManifestResult
{
    /// <summary>
    /// When false, the handler sets ErrorMessage and leaves the summary and car fields at their
    /// defaults.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    
    // Train Summary
    public string TrainName { get; set; } = string.Empty;
    public string TrainType { get; set; }
    public decimal TotalLengthFeet { get; set; }
    public int TotalWeightLbs { get; set; }
    /// <summary>
    /// Derived from TotalWeightLbs divided by 2000, so 200000 lbs gives 100 tons.
    /// </summary>
    public decimal TotalTonnage { get; set; }
    
    // Locomotive Power
    public PowerRequirement? PowerRequirement { get; set; }
    
    // Manifest Details - Ordered by position on train
    public List<ManifestCarDto> Cars { get; set; } = new();
    
    // Block order - unique destination blocks in train sequence
    public List<string> BlockOrder { get; set; } = new();
}

public class ManifestCarDto
{
    public Guid CarCardId { get; set; }
    /// <summary>
    /// One-based and consecutive, in the order the handler enumerates the cars.
    /// </summary>
    public int Position { get; set; }
    public string ReportingMarks { get; set; } = string.Empty;
    public string AarCarType { get; set; } = string.Empty;
    public string CarTypeDescription { get; set; } = string.Empty;
    public string DestinationBlock { get; set; } = string.Empty;
    public bool IsLoaded { get; set; }
    public string Commodity { get; set; } = string.Empty;
    public string Origin { get; set; } = string.Empty;
    public string Destination { get; set; } = string.Empty;
    /// <summary>
    /// Light weight, or a default, plus the waybill load converted at 2000 lbs per ton when the car
    /// is loaded.
    /// </summary>
    public int WeightLbs { get; set; }
    public decimal LengthFeet { get; set; }
}
