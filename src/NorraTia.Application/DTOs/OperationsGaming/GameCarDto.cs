namespace NorraTia.Application.DTOs.OperationsGaming;

/// <summary>
/// Data transfer object for game car showcase
/// </summary>
public record GameCarDto
{
    /// <summary>
    /// Gets or sets the asset identifier
    /// </summary>
    public Guid AssetId { get; init; }
    
    /// <summary>
    /// Gets or sets the reporting mark
    /// </summary>
    public string ReportingMark { get; init; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the road name
    /// </summary>
    public string RoadName { get; init; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the game car type
    /// </summary>
    public string GameCarType { get; init; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the photo URL
    /// </summary>
    public string? PhotoUrl { get; init; }
    
    /// <summary>
    /// Gets or sets the full photo URL
    /// </summary>
    public string? FullPhotoUrl { get; init; }
    
    /// <summary>
    /// Gets or sets the scale
    /// </summary>
    public string Scale { get; init; } = string.Empty;
    
    /// <summary>
    /// Gets or sets whether the item has a photo
    /// </summary>
    public bool HasPhoto { get; init; }
    
    /// <summary>
    /// Photo's AAR Object Type.
    /// </summary>
    public string? AarType { get; init; }

    /// <summary>
    /// Date the model was acquired (year month day). Optional.
    /// </summary>
    public DateTime? DateAcquired { get; init; }

    /// <summary>
    /// Estimated current market value. Optional.
    /// </summary>
    public decimal? EstimatedValue { get; init; }

    /// <summary>
    /// Display name preference (REPORTINGMARK > ROADNAME > GameCarType)
    /// </summary>
    public string DisplayName => 
        !string.IsNullOrEmpty(ReportingMark) ? ReportingMark :
        !string.IsNullOrEmpty(RoadName) ? RoadName :
        GameCarType;
}
