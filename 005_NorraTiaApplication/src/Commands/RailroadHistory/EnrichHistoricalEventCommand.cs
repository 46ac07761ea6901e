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
