namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Result of creating a rolling stock item.
/// Wizard Contract §2: Response with status, parentItemId, isDuplicate, error, quotaExceeded, suggestedUpgradeTier.
/// </summary>
public class CreateRollingStockResult
{
    /// <summary>
    /// On failure Success is false and ErrorMessage carries the reason, while Id and OrganizationId
    /// hold Guid.Empty.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>Created item ID (draft). Per contract §2.2 — always present; empty on failure.</summary>
    public Guid Id { get; set; }

    /// <summary>Per contract §2.2 — always present; zero-guid on failure.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>Per contract §2.2.</summary>
    public string? ReportingMark { get; set; }

    /// <summary>Per contract §2.2.</summary>
    public string? RoadNumber { get; set; }

    /// <summary>Per contract §2.2 — present on success; null on failure.</summary>
    public string? Manufacturer { get; set; }

    /// <summary>Per contract §2.2.</summary>
    public string? Scale { get; set; }

    /// <summary>Created status (Draft or Duplicate).</summary>
    public CreateRollingStockStatus Status { get; set; }

    /// <summary>Per contract §2.2.</summary>
    public bool IsDuplicate { get; set; }

    /// <summary>Duplicate detected (existing item ID). Per contract §2.2.</summary>
    public Guid? ParentItemId { get; set; }

    /// <summary>Failure reason. Per contract §2.2 — present on failure; null on success.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>True if CreateRollingStock limit reached. Per contract §2.2 / Agent 5 G-1.</summary>
    public bool QuotaExceeded { get; set; }

    /// <summary>Upgrade path for frontend. Per contract §2.2 / Agent 5 G-1.</summary>
    public string? SuggestedUpgradeTier { get; set; }
}
