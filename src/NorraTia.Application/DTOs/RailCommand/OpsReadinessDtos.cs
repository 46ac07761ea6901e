/*
 * Reports how ready a layout is for operations. The report holds a score against a threshold, a
 * summary of completed and total checklist items, counts of the layout data behind the checks, and
 * one item per check with its weight, evidence and a suggested action. These are plain mutable
 * containers whose values are set by the code that builds them.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public class OpsReadinessDto
{
    public Guid LayoutId { get; set; }
    public string LayoutName { get; set; } = string.Empty;
    public int Score { get; set; }
    /// <summary>
    /// RequiredScore is 60 unless overridden. IsReady is a separate settable flag that this class
    /// never derives from Score.
    /// </summary>
    public int RequiredScore { get; set; } = 60;
    public bool SupportsOperations { get; set; }
    public bool IsReady { get; set; }
    public string? BlockingReason { get; set; }
    public int CompletedItemCount { get; set; }
    public int TotalItemCount { get; set; }
    /// <summary>
    /// Counts and Items start non-null, so an unfilled report still serializes as an empty object
    /// and an empty list.
    /// </summary>
    public OpsReadinessCountsDto Counts { get; set; } = new();
    public List<OpsReadinessItemDto> Items { get; set; } = [];
}

public class OpsReadinessCountsDto
{
    public int YardCount { get; set; }
    public int ActiveIndustryCount { get; set; }
    public int StagingOrInterchangeCount { get; set; }
    public int AvailableEquipmentCount { get; set; }
    public bool HasTrafficProfile { get; set; }
    public int NetworkConnectionCount { get; set; }
    public int TrainSymbolCount { get; set; }
    public int BlockCount { get; set; }
}

public class OpsReadinessItemDto
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int Weight { get; set; }
    public bool IsComplete { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;
    /// <summary>
    /// All action fields default to empty strings rather than null.
    /// </summary>
    public string ActionKey { get; set; } = string.Empty;
    public string ActionSurface { get; set; } = string.Empty;
    public string ActionLabel { get; set; } = string.Empty;
    public string ActionHref { get; set; } = string.Empty;
    public string ActionHint { get; set; } = string.Empty;
}
