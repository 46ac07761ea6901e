/*
 * Holds the outcome of an Operations Pro XML import as plain settable properties: a success flag
 * with an optional error message, warning and error lists, the optional parsed data set and layout
 * id, and per-category counts that all start at zero.
 */
using NorraTia.Application.DTOs.OperationsPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Import;

/// <summary>
/// Result of importing an Operations Pro XML file into the application.
/// </summary>
public class ImportOperationsProXmlResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so entries can be added without a null check;
    /// nothing here ties them to Success.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public bool WasPreviewOnly { get; set; }
    public OperationsProDataSet? ParsedData { get; set; }
    public Guid? LayoutId { get; set; }
    public bool UpdatedExistingLayout { get; set; }
    public int LocationCount { get; set; }
    public int TrackCount { get; set; }
    public int CarCount { get; set; }
    public int EngineCount { get; set; }
    public int RoutesParsedNotPersisted { get; set; }
    public int TrainsParsedNotPersisted { get; set; }
    public int SchedulesParsedNotPersisted { get; set; }

    public int RouteCount { get; set; }
    public int RouteLocationCount { get; set; }
    public int SpurScheduleCount { get; set; }
    public int SpurScheduleItemCount { get; set; }
    public int TrainCount { get; set; }
    public int TrainConsistCount { get; set; }
    public int TrainsWiredToRoute { get; set; }

    /// <summary>
    /// These three car-type counts are separate fields, and nothing in this class makes them add up
    /// to a total.
    /// </summary>
    public int CarTypesMappedViaCrosswalk { get; set; }
    public int CarTypesMappedViaHeuristic { get; set; }
    public int CarTypesUnmapped { get; set; }
    public int CarLoadDefinitionCount { get; set; }
    public int CarsBoundLoaded { get; set; }
    public int CarsLeftEmpty { get; set; }
    /// <summary>
    /// Starts as an empty list, like Warnings and Errors.
    /// </summary>
    public List<string> UnmappedCarTypes { get; set; } = new();

    /// <summary>
    /// True when the import would exceed the organization's quota.
    /// </summary>
    public bool QuotaExceeded { get; set; }
    /// <summary>
    /// A free-form string that stays null unless it is set.
    /// </summary>
    public string? SuggestedUpgradeTier { get; set; }
}
