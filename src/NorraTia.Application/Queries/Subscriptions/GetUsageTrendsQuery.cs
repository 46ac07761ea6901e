/*
 * Defines the request and result shapes for usage trends. The request holds a month count, and the
 * result holds per-month snapshots plus a summary of growth rates and total AI analyses.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Subscriptions;

public class GetUsageTrendsQuery : IQuery<UsageTrendsDto>
{
    /// <summary>
    /// Defaults to six months when the caller leaves it unset; nothing here limits its range.
    /// </summary>
    public int MonthsBack { get; set; } = 6;
}

public class UsageTrendsDto
{
    public Guid OrganizationId { get; set; }
    public List<MonthlyUsageSnapshot> MonthlySnapshots { get; set; } = new();
    public UsageTrendsSummary Summary { get; set; } = new();
    public DateTime LastUpdated { get; set; }
}

public class MonthlyUsageSnapshot
{
    public int Year { get; set; }
    public int Month { get; set; }
    public string MonthName { get; set; } = string.Empty;
    public int InventoryItemCount { get; set; }
    public int PhotoCount { get; set; }
    public long StorageUsedBytes { get; set; }
    public int TeamMemberCount { get; set; }
    public int AiAnalysesCount { get; set; }
    public int MarketplaceListingsCount { get; set; }
    /// <summary>
    /// Converts bytes to binary gigabytes in floating point, so 1,610,612,736 bytes gives 1.5.
    /// </summary>
    public double StorageUsedGb => StorageUsedBytes / (1024.0 * 1024.0 * 1024.0);
}

public class UsageTrendsSummary
{
    public decimal InventoryGrowthRate { get; set; }
    public decimal PhotoGrowthRate { get; set; }
    public decimal StorageGrowthRate { get; set; }
    public decimal TeamGrowthRate { get; set; }
    public int TotalAiAnalyses { get; set; }
    /// <summary>
    /// Empty until set by whatever fills in the summary.
    /// </summary>
    public string FastestGrowingCategory { get; set; } = string.Empty;
}
