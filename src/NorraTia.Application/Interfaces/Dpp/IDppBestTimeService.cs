using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Best time to post analytics service.
/// Analyzes engagement patterns to recommend optimal posting times.
/// </summary>
public interface IDppBestTimeService
{
    // ============================================================================
    // RECOMMENDATIONS
    // ============================================================================

    /// <summary>
    /// Get the best time to post for a platform
    /// </summary>
    Task<BestTimeRecommendation> GetBestTimeAsync(
        Guid organizationId,
        DppPlatform platform,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get multiple recommendations sorted by engagement
    /// </summary>
    Task<List<BestTimeRecommendation>> GetBestTimesAsync(
        Guid organizationId,
        DppPlatform platform,
        int count = 5,
        CancellationToken cancellationToken = default);

    // ============================================================================
    // ANALYTICS
    // ============================================================================

    /// <summary>
    /// Record engagement for a post
    /// </summary>
    Task RecordEngagementAsync(
        Guid organizationId,
        DppPlatform platform,
        DateTime postedAt,
        long impressions,
        long engagements,
        long reach,
        long clicks,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all platform recommendations
    /// </summary>
    Task<Dictionary<DppPlatform, List<BestTimeRecommendation>>> GetAllPlatformBestTimesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);
}
