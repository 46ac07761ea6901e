using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Engagement totals of one social post across its platforms.
/// </summary>
public class PostPerformanceDto
{
    public Guid PostId { get; set; }
    public DppPlatform Platform { get; set; }
    public DateTime PublishedAt { get; set; }
    public string ContentPreview { get; set; } = string.Empty;
    public int Impressions { get; set; }
    public int Likes { get; set; }
    public int Comments { get; set; }
    public int Shares { get; set; }
    public int Clicks { get; set; }
    public decimal EngagementRate { get; set; }
}

/// <summary>
/// Return on investment over a date range, in total and per platform.
/// </summary>
public class RoiReportDto
{
    public Guid OrganizationId { get; set; }
    public DateRange DateRange { get; set; } = new();
    public decimal TotalAdSpend { get; set; }
    public decimal ContentProductionCost { get; set; }
    public decimal TotalInvestment { get; set; }
    public decimal DirectRevenue { get; set; }
    public decimal AttributedRevenue { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal Roi { get; set; }
    public decimal Roas { get; set; }
    public decimal Cac { get; set; }
    public decimal Ltv { get; set; }
    public List<PlatformRoiDto> PlatformRoi { get; set; } = new();
}

/// <summary>
/// Spend, revenue and return on one platform.
/// </summary>
public class PlatformRoiDto
{
    public DppPlatform Platform { get; set; }
    public decimal Spend { get; set; }
    public decimal Revenue { get; set; }
    public decimal Roi { get; set; }
    public decimal Roas { get; set; }
}

/// <summary>
/// Which sections an analytics export includes.
/// </summary>
public class ExportOptions
{
    public bool IncludeCampaigns { get; set; }
    public bool IncludePlatformBreakdown { get; set; }
    public bool IncludePosts { get; set; }
    public bool IncludeRoi { get; set; }
    public string? CustomTitle { get; set; }
}
