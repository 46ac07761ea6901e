/*
 * Carries the outcome of an import back to the caller: a success flag with error text, the
 * imported rolling stock, message lists, per-kind counts, file details, a quota flag with an
 * upgrade hint, and the layout the import touched.
 */
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Application.DTOs.RollingStock;

namespace NorraTia.Application.Commands.Import;

/// <summary>
/// Result from Train Controller import operation
/// </summary>
public class ImportTrainControllerResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The lists start empty, so code can add to them and read them without null checks.
    /// </summary>
    public List<RollingStockDto> ImportedItems { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> GraphWarnings { get; set; } = new();

    /// <summary>
    /// These totals are plain settable values; nothing here keeps them in step with ImportedItems
    /// or Errors, so whoever fills the result must keep them consistent.
    /// </summary>
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public bool WasPreviewOnly { get; set; }

    public TrainControllerFileInfo? FileInfo { get; set; }
    public bool QuotaExceeded { get; set; }
    public string? SuggestedUpgradeTier { get; set; }

    public Guid? LayoutId { get; set; }
    public bool UpdatedExistingLayout { get; set; }

    public int GraphNodeCount { get; set; }
    public int GraphEdgeCount { get; set; }
    public int PowerDistrictCount { get; set; }
    public int VariableCount { get; set; }
    public int MacroCount { get; set; }
    public int ScheduleCount { get; set; }
    public int ConsistCount { get; set; }
    public int CargoConfigCount { get; set; }
    public int RoutePathCount { get; set; }
}
