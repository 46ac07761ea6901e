using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Intelligence;

/// <summary>
/// Request to classify multiple rolling stock photos in a single batch.
/// Multiple photos per car provide better classification accuracy (multi-angle view).
/// </summary>
public class ClassifyRollingStockBatchRequest
{
    /// <summary>
    /// The session ID this batch of photos belongs to
    /// </summary>
    public Guid SessionId { get; set; }

    /// <summary>
    /// The track ID being inspected
    /// </summary>
    public Guid? TrackId { get; set; }

    /// <summary>
    /// List of photo URLs to analyze (multi-angle view of same car)
    /// </summary>
    public List<string> PhotoUrls { get; set; } = new();

    /// <summary>
    /// Equipment type if known from user input (optional)
    /// </summary>
    public RollingStockEquipmentType? KnownEquipmentType { get; set; }

    /// <summary>
    /// Additional context from user (optional) - e.g., "This is a grain hopper car"
    /// </summary>
    public string? Context { get; set; }

    /// <summary>
    /// Force a specific provider (optional, falls back to org default)
    /// </summary>
    public string? Provider { get; set; }

    /// <summary>
    /// Force a specific model (optional, falls back to org default)
    /// </summary>
    public string? Model { get; set; }
}
