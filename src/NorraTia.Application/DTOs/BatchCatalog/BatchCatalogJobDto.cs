using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.BatchCatalog;

public class BatchCatalogJobDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Stable client-facing identifier.
    /// </summary>
    public string PublicId { get; set; } = string.Empty;
    public CatalogMode Mode { get; set; }
    public BatchCatalogStatus Status { get; set; }
    public string? Name { get; set; }

    // Progress
    public int TotalItems { get; set; }
    public int ProcessedItems { get; set; }
    public int FailedItems { get; set; }
    /// <summary>
    /// The counts are set independently, and nothing here enforces that they add up to TotalItems.
    /// </summary>
    public int PendingItems { get; set; }
    /// <summary>
    /// Items that reached a preview, were confirmed or were completed by the agent; PreviewItemsCount
    /// counts those still at preview.
    /// </summary>
    public int CompletedItems { get; set; }
    public int PreviewItemsCount { get; set; }
    /// <summary>
    /// ProgressPercent and SuccessRate are supplied by the caller and are not computed from the
    /// item counts here.
    /// </summary>
    public decimal ProgressPercent { get; set; }
    public decimal SuccessRate { get; set; }

    // Timing
    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    // Cost
    public decimal TotalCost { get; set; }

    // Settings
    public IdentificationSystem? IdentificationSystemHint { get; set; }
    /// <summary>
    /// Both hints are optional; null means no hint is given.
    /// </summary>
    public string? CountryCodeHint { get; set; }

    // Error info
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The number of draft asset records created.
    /// </summary>
    public int DraftAssetsCreated { get; set; }

    // Nested items
    public List<BatchCatalogItemDto> Items { get; set; } = new();
}
