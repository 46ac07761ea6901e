using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailroadHistory;

/// <summary>
/// Command to enrich a single railroad historical event.
/// </summary>
public class EnrichHistoricalEventCommand : ICommand<EnrichHistoricalEventResult>
{
    /// <summary>
    /// ID of the historical event to enrich.
    /// </summary>
    public Guid HistoricalEventId { get; set; }

    /// <summary>
    /// If true, overwrites existing field values. Default false (fill gaps only).
    /// </summary>
    public bool OverwriteExisting { get; set; }

    /// <summary>
    /// If true, also generates a wire post draft.
    /// </summary>
    public bool GenerateWirePost { get; set; }

    /// <summary>
    /// Research depth, e.g. "light" or "medium".
    /// </summary>
    public string ResearchEffort { get; set; } = "medium";

    /// <summary>
    /// The enrichment method to use.
    /// </summary>
    public EnrichmentStrategy Strategy { get; set; }

    /// <summary>
    /// System user ID for audit fields.
    /// </summary>
    public Guid? SystemUserId { get; set; }

    /// <summary>
    /// System organization ID for publication.
    /// </summary>
    public Guid? SystemOrganizationId { get; set; }
}

/// <summary>
/// Result of enriching a railroad historical event.
/// </summary>
public class EnrichHistoricalEventResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? EnrichedDescription { get; set; }
    public string? EventType { get; set; }
    public string? RailroadName { get; set; }
    public string? Location { get; set; }
    public string? Country { get; set; }
    public List<string> Keywords { get; set; } = new();
    public int SuggestedPriority { get; set; }
    public string? SignificanceSummary { get; set; }
    public List<string> RelatedTopics { get; set; } = new();
    public Guid? WireId { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public decimal Cost { get; set; }
    public EnrichmentStrategy StrategyUsed { get; set; }
    public List<string> ModelsUsed { get; set; } = new();

    /// <summary>
    /// Research phase findings (hybrid strategy only).
    /// </summary>
    public ResearchFindings? Research { get; set; }
}

/// <summary>
/// What the research phase of a hybrid enrichment found, with its own token count and cost.
/// </summary>
public class ResearchFindings
{
    public List<string> VerifiedFacts { get; set; } = new();
    public List<string> Timeline { get; set; } = new();
    public List<string> KeyFigures { get; set; } = new();
    public List<string> TechnicalDetails { get; set; } = new();
    public string? HistoricalContext { get; set; }
    public List<string> References { get; set; } = new();
    public string? ConfidenceAssessment { get; set; }
    public int ResearchTokens { get; set; }
    public decimal ResearchCost { get; set; }
}
