using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Queries.Reference;

/// <summary>
/// Result of finding equipment reference data.
/// Contains the best match from our databases with confidence level.
/// </summary>
public record FindEquipmentReferenceResult
{
    /// <summary>
    /// Whether we found a matching reference record.
    /// </summary>
    public required bool Found { get; init; }

    /// <summary>
    /// The reference data if found.
    /// </summary>
    public EquipmentReferenceResult? Reference { get; init; }

    /// <summary>
    /// Alternate possible matches if the primary wasn't confident enough.
    /// </summary>
    public List<EquipmentReferenceMatch>? AlternateMatches { get; init; }

    /// <summary>
    /// Message explaining the lookup result.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Recommendation for AI enrichment based on reference data.
    /// If confidence >= 0.9, AI should only fill in missing fields.
    /// If confidence < 0.9 or no match, AI should do full analysis.
    /// </summary>
    public bool SkipAiEnrichment => Found && Reference?.Confidence >= 0.9m;

    /// <summary>
    /// Count of fields that can be enriched from reference data.
    /// </summary>
    public int PotentialFieldsToEnrich { get; init; }
}
