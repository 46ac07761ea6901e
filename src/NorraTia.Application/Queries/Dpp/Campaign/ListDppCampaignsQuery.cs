namespace NorraTia.Application.Queries.Dpp.Campaign;

using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

/// <summary>
/// Query to list DPP campaigns with filtering and pagination
/// </summary>
public class ListDppCampaignsQuery : IQuery<ListDppCampaignsResult>
{
    /// <summary>
    /// Organization ID (multi-tenancy)
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Filter by status
    /// </summary>
    public DppCampaignStatus? Status { get; set; }

    /// <summary>
    /// Filter by campaign type
    /// </summary>
    public DppCampaignType? CampaignType { get; set; }

    /// <summary>
    /// Filter by campaign start date (from)
    /// </summary>
    public DateTime? StartDateFrom { get; set; }

    /// <summary>
    /// Filter by campaign start date (to)
    /// </summary>
    public DateTime? StartDateTo { get; set; }

    /// <summary>
    /// Search by campaign name
    /// </summary>
    public string? SearchTerm { get; set; }

    /// <summary>
    /// Page number (1-indexed)
    /// </summary>
    public int Page { get; set; } = 1;

    /// <summary>
    /// Page size
    /// </summary>
    public int PageSize { get; set; } = 20;

    /// <summary>
    /// Sort by field
    /// </summary>
    public string SortBy { get; set; } = "CreatedAt";

    /// <summary>
    /// Sort descending
    /// </summary>
    public bool SortDescending { get; set; } = true;
}

/// <summary>
/// Result for ListDppCampaignsQuery
/// </summary>
public class ListDppCampaignsResult
{
    /// <summary>
    /// List of campaigns for current page
    /// </summary>
    public List<DppCampaignListItem> Campaigns { get; set; } = new();

    /// <summary>
    /// Total count (before pagination)
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Current page
    /// </summary>
    public int Page { get; set; }

    /// <summary>
    /// Page size
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// Total pages
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);
}

/// <summary>
/// List item for campaigns
/// </summary>
public class DppCampaignListItem
{
    /// <summary>
    /// Campaign ID
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Campaign name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Campaign type
    /// </summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Campaign objective
    /// </summary>
    public string Objective { get; set; } = string.Empty;

    /// <summary>
    /// Campaign status
    /// </summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Daily budget
    /// </summary>
    public decimal? DailyBudget { get; set; }

    /// <summary>
    /// Lifetime budget
    /// </summary>
    public decimal? LifetimeBudget { get; set; }

    /// <summary>
    /// Total spend
    /// </summary>
    public decimal TotalSpend { get; set; }

    /// <summary>
    /// Currency code
    /// </summary>
    public string Currency { get; set; } = "USD";

    /// <summary>
    /// Campaign start date
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Campaign end date
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Impressions delivered
    /// </summary>
    public long Impressions { get; set; }

    /// <summary>
    /// Clicks received
    /// </summary>
    public long Clicks { get; set; }

    /// <summary>
    /// Click-through rate
    /// </summary>
    public decimal ClickThroughRate { get; set; }

    /// <summary>
    /// Creation date
    /// </summary>
    public DateTime CreatedAt { get; set; }
}
