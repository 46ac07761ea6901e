namespace NorraTia.Application.Queries.Dpp.Campaign;

/// <summary>
/// One campaign's details; Metrics and Platforms are filled only when the query asks for them.
/// </summary>
public class GetDppCampaignResult
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string CampaignType { get; set; } = string.Empty;
    public string Objective { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal? DailyBudget { get; set; }
    public decimal? LifetimeBudget { get; set; }
    public decimal TotalSpend { get; set; }
    public string Currency { get; set; } = string.Empty;
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? TargetingCriteria { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public CampaignMetricsSummary? Metrics { get; set; }
    public List<CampaignPlatformInfo>? Platforms { get; set; }
}

/// <summary>
/// A campaign's metric totals; rates are percentages.
/// </summary>
public class CampaignMetricsSummary
{
    public long TotalImpressions { get; set; }
    public long TotalClicks { get; set; }
    public long TotalConversions { get; set; }
    public decimal ClickThroughRate { get; set; }
    public decimal CostPerClick { get; set; }
    public decimal CostPerConversion { get; set; }
    public decimal ReturnOnAdSpend { get; set; }
}
