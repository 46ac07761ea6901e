/*
 * Immutable result records for research caching: one summarizes cached facts and photos, and the
 * other reports a save attempt through the Succeeded and Failed factories.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Research cache status summary.
/// </summary>
public record ResearchCacheStatus
{
    public bool HasResearch { get; init; }
    public int FactCount { get; init; }
    public int PhotoCount { get; init; }
    public DateTime? LastResearchedAt { get; init; }
    public string? PrototypeMatchConfidence { get; init; }

    /// <summary>
    /// Builds a fresh instance on each access, so counts stay zero and the timestamp and confidence
    /// stay null.
    /// </summary>
    public static ResearchCacheStatus Empty => new() { HasResearch = false };
}

/// <summary>
/// Result of persisting research artifacts.
/// </summary>
public record ResearchPersistenceResult
{
    public bool Success { get; init; }
    public Guid SourceId { get; init; }
    public int FactsCreated { get; init; }
    public int PhotosCreated { get; init; }
    public string? ErrorMessage { get; init; }

    public static ResearchPersistenceResult Succeeded(Guid sourceId, int facts, int photos)
        => new() { Success = true, SourceId = sourceId, FactsCreated = facts, PhotosCreated = photos };

    /// <summary>
    /// Failure leaves SourceId as Guid.Empty and both counts at zero, so they mean nothing unless
    /// Success is true.
    /// </summary>
    public static ResearchPersistenceResult Failed(string error)
        => new() { Success = false, ErrorMessage = error };
}
