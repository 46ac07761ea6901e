using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Subscriptions;

/// <summary>
/// Query to get current usage metrics for the organization.
/// </summary>
public class GetUsageMetricsQuery : IQuery<UsageMetricsDto>
{
}

/// <summary>
/// DTO for usage metrics data.
/// </summary>
public class UsageMetricsDto
{
    // Inventory Usage
    public int InventoryItemCount { get; set; }
    /// <summary>
    /// Counts are plain ints while storage is a long, since byte totals can pass the int range.
    /// </summary>
    public int PhotoCount { get; set; }
    public long StorageUsedBytes { get; set; }

    // Team Usage
    public int TeamMemberCount { get; set; }

    // AI Usage
    public int AiAnalysesThisMonth { get; set; }

    // Marketplace Usage
    public int MarketplaceListingsCount { get; set; }

    // Metadata
    public DateTime LastUpdated { get; set; }

    // Calculated properties for formatting
    public double StorageUsedGb => StorageUsedBytes / (1024.0 * 1024.0 * 1024.0);
    /// <summary>
    /// Below 1 GB the size is shown in MB with binary units, so 536870912 bytes displays as "512.0
    /// MB" and 1610612736 bytes as "1.5 GB".
    /// </summary>
    public string StorageUsedDisplay => StorageUsedGb >= 1.0
        ? $"{StorageUsedGb:F1} GB"
        : $"{StorageUsedBytes / (1024.0 * 1024.0):F1} MB";
}
