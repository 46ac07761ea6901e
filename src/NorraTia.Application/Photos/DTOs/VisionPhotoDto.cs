namespace NorraTia.Application.Photos.DTOs;

/// <summary>
/// Represents a photo in the vision analysis queue.
/// </summary>
public sealed class VisionPhotoDto
{
    public Guid Id { get; init; }
    public string FileName { get; init; } = string.Empty;
    /// <summary>
    /// Never null: the pending-photos handler maps a missing thumbnail to an empty string.
    /// </summary>
    public string ThumbnailUrl { get; init; } = string.Empty;
    /// <summary>
    /// Holds the enum name as text, produced by ToString in the handler.
    /// </summary>
    public string VisionStatus { get; init; } = string.Empty;
    public bool RequiresReview { get; init; }
    
    /// <summary>Overall AI confidence score.</summary>
    public double? AiConfidence { get; init; }
    
    /// <summary>Last analysis timestamp.</summary>
    public DateTime? LastAnalyzedAtUtc { get; init; }
    
    /// <summary>Failure reason if analysis failed.</summary>
    public string? FailureReason { get; init; }
    
    /// <summary>Tokens consumed for this analysis.</summary>
    public int? TokensConsumed { get; init; }
    
    /// <summary>Estimated cost in cents.</summary>
    public int? CostInCents { get; init; }
}
