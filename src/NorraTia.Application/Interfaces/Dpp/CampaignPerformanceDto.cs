/*
 * Data-only shapes for campaign analytics: one campaign's metrics with a per-platform list,
 * organization-wide totals, averages and period changes, a per-platform slice, a single conversion
 * record, and an attribution report split by channel. No member computes anything, so every rate,
 * average and change is whatever the filling code assigns. The using brings in DateRange and the
 * nested list item types.
 */
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Performance metrics for a campaign.
/// </summary>
public class CampaignPerformanceDto
{
    public Guid CampaignId { get; set; }
    /// <summary>
    /// Starts as an empty string, so a new instance never has a null name.
    /// </summary>
    public string CampaignName { get; set; } = string.Empty;
    public DppCampaignStatus Status { get; set; }

    // Core Metrics
    public long Impressions { get; set; }
    /// <summary>
    /// Counts use long and money uses decimal throughout, so large totals do not overflow int and
    /// amounts avoid floating-point rounding.
    /// </summary>
    public long Reach { get; set; }
    public decimal Frequency { get; set; }
    public long Clicks { get; set; }
    public decimal Ctr { get; set; }
    public long Engagements { get; set; }
    public decimal EngagementRate { get; set; }
    public long Conversions { get; set; }
    public decimal ConversionRate { get; set; }

    // Cost Metrics
    public decimal Spend { get; set; }
    public decimal Cpc { get; set; }
    public decimal Cpm { get; set; }
    public decimal Cpa { get; set; }

    // Time Range
    public DateRange DateRange { get; set; } = new();

    // Platform Breakdown
    public List<PlatformMetricsDto> PlatformMetrics { get; set; } = [];
}

/// <summary>
/// Aggregated metrics across all campaigns.
/// </summary>
public class AggregatedMetricsDto
{
    public Guid OrganizationId { get; set; }

    // Totals
    public long TotalImpressions { get; set; }
    public long TotalClicks { get; set; }
    public long TotalEngagements { get; set; }
    public long TotalConversions { get; set; }
    public decimal TotalSpend { get; set; }
    public decimal TotalRevenue { get; set; }

    // Averages
    public decimal OverallCtr { get; set; }
    public decimal OverallCpc { get; set; }
    public decimal OverallCpm { get; set; }
    public decimal OverallRoi { get; set; }

    // Period comparison
    public decimal ImpressionsChange { get; set; }
    public decimal ClicksChange { get; set; }
    public decimal ConversionsChange { get; set; }
    public decimal SpendChange { get; set; }

    public DateRange DateRange { get; set; } = new();
}

/// <summary>
/// Platform-specific breakdown.
/// </summary>
public class PlatformBreakdownDto
{
    public DppPlatform Platform { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public long Engagements { get; set; }
    public long Conversions { get; set; }
    public decimal Spend { get; set; }
    public decimal Revenue { get; set; }
    public decimal Roi { get; set; }
    public decimal PercentOfTotal { get; set; }
}

/// <summary>
/// Individual conversion record.
/// </summary>
public class ConversionDto
{
    public Guid Id { get; set; }
    public string ConversionType { get; set; } = string.Empty;
    public DateTime OccurredAt { get; set; }
    /// <summary>
    /// Nullable, so a conversion with no recorded value stays distinct from one worth zero.
    /// </summary>
    public decimal? Value { get; set; }
    public DppPlatform SourcePlatform { get; set; }
    /// <summary>
    /// Null when the conversion is not tied to a campaign; CampaignName is nullable for the same
    /// case.
    /// </summary>
    public Guid? CampaignId { get; set; }
    public string? CampaignName { get; set; }
    public string? UtmSource { get; set; }
    public string? UtmMedium { get; set; }
    public string? UtmCampaign { get; set; }
}

/// <summary>
/// Attribution analysis report.
/// </summary>
public class AttributionReportDto
{
    public Guid OrganizationId { get; set; }
    public DateRange DateRange { get; set; } = new();
    /// <summary>
    /// Declared decimal here, unlike the long conversion counts in the other types, so it can hold
    /// fractional totals.
    /// </summary>
    public decimal TotalConversions { get; set; }
    public decimal TotalRevenue { get; set; }
    public List<AttributionChannelDto> Channels { get; set; } = [];
}
