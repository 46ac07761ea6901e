namespace NorraTia.Application.Photos.DTOs;

/// <summary>
/// Represents a vision analysis batch.
/// </summary>
public sealed class VisionBatchDto
{
    public Guid BatchId { get; init; }
    public DateTime StartedAtUtc { get; init; }
    /// <summary>
    /// Stays null unless set, unlike StartedAtUtc which is required.
    /// </summary>
    public DateTime? CompletedAtUtc { get; init; }
    public Guid? OrganizationId { get; init; }
    
    /// <summary>
    /// Total and the per-state counts below are separate fields; nothing here forces the states to
    /// add up to Total.
    /// </summary>
    public int Total { get; init; }
    public int Pending { get; init; }
    public int Processing { get; init; }
    public int Succeeded { get; init; }
    public int Failed { get; init; }
    
    /// <summary>
    /// Costs are whole cents and null when unknown.
    /// </summary>
    public int? EstimatedCostInCents { get; init; }
    public int? ActualCostInCents { get; init; }
    
    /// <summary>Whether the batch was rejected due to quota exhaustion.</summary>
    public bool QuotaExceeded { get; init; }
    
    /// <summary>User-friendly explanation when batch cannot start (e.g. quota exceeded).</summary>
    public string? ErrorMessage { get; init; }
    
    /// <summary>Suggested upgrade tier when quota is exhausted.</summary>
    public string? SuggestedUpgradeTier { get; init; }
}
