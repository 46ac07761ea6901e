using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Analytics aggregation and reporting service
/// </summary>
public interface IDppAnalyticsService
{
    // ============================================================================
    // CAMPAIGN ANALYTICS
    // ============================================================================

    /// <summary>Get performance metrics for a campaign</summary>
    Task<CampaignPerformanceDto> GetCampaignPerformanceAsync(Guid campaignId, DateRange range, CancellationToken ct = default);

    /// <summary>Get performance metrics for all campaigns</summary>
    Task<List<CampaignPerformanceDto>> GetAllCampaignsPerformanceAsync(Guid organizationId, DateRange range, CancellationToken ct = default);

    /// <summary>Get aggregated metrics across all campaigns</summary>
    Task<AggregatedMetricsDto> GetAggregatedMetricsAsync(Guid organizationId, DateRange range, CancellationToken ct = default);

    // ============================================================================
    // PLATFORM ANALYTICS
    // ============================================================================

    /// <summary>Get metrics breakdown by platform</summary>
    Task<List<PlatformBreakdownDto>> GetPlatformBreakdownAsync(Guid organizationId, DateRange range, CancellationToken ct = default);

    // ============================================================================
    // CONTENT ANALYTICS
    // ============================================================================

    /// <summary>Get performance metrics for a post</summary>
    Task<PostPerformanceDto> GetPostPerformanceAsync(Guid postId, CancellationToken ct = default);

    /// <summary>Get top performing posts</summary>
    Task<List<PostPerformanceDto>> GetTopPostsAsync(Guid organizationId, DateRange range, int count = 10, CancellationToken ct = default);

    // ============================================================================
    // ATTRIBUTION & CONVERSIONS
    // ============================================================================

    /// <summary>Get conversion metrics for a campaign or organization</summary>
    Task<List<ConversionDto>> GetConversionsAsync(Guid organizationId, DateRange range, CancellationToken ct = default);

    /// <summary>Generate attribution report</summary>
    Task<AttributionReportDto> GetAttributionReportAsync(Guid organizationId, DateRange range, CancellationToken ct = default);

    // ============================================================================
    // ROI CALCULATION
    // ============================================================================

    /// <summary>Calculate ROI metrics</summary>
    Task<RoiReportDto> CalculateRoiAsync(Guid organizationId, DateRange range, CancellationToken ct = default);

    // ============================================================================
    // EXPORT
    // ============================================================================

    /// <summary>Export analytics data to CSV</summary>
    Task<byte[]> ExportToCsvAsync(Guid organizationId, DateRange range, ExportOptions options, CancellationToken ct = default);

    /// <summary>Export analytics report to PDF</summary>
    Task<byte[]> ExportToPdfAsync(Guid organizationId, DateRange range, ExportOptions options, CancellationToken ct = default);
}
