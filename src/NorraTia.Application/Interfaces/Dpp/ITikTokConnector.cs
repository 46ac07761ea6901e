/*
 * Declares TikTok operations for video publishing and reading, creator info, the campaign, ad
 * group and ad hierarchy, analytics, and Spark and carousel ad formats. Each method takes a Guid
 * connectionId and an optional CancellationToken. Create and publish methods return a string, and
 * the matching get methods take a string id.
 */
using NorraTia.Application.DTOs.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

public interface ITikTokConnector
{
    Task<string> PublishVideoAsync(Guid connectionId, TikTokVideoRequest request, CancellationToken ct = default);
    Task<TikTokVideoResponse> GetVideoAsync(Guid connectionId, string videoId, CancellationToken ct = default);
    /// <summary>
    /// Passes maxResults = 20 when the caller omits it.
    /// </summary>
    Task<List<TikTokVideoResponse>> GetVideosAsync(Guid connectionId, int maxResults = 20, CancellationToken ct = default);
    /// <summary>
    /// Creator info needs only the connection, with no account or video id.
    /// </summary>
    Task<TikTokCreatorInfoResponse> GetCreatorInfoAsync(Guid connectionId, CancellationToken ct = default);

    Task<string> CreateCampaignAsync(Guid connectionId, TikTokCampaignRequest request, CancellationToken ct = default);
    Task UpdateCampaignAsync(Guid connectionId, string campaignId, TikTokCampaignRequest request, CancellationToken ct = default);
    Task<TikTokCampaignResponse> GetCampaignAsync(Guid connectionId, string campaignId, CancellationToken ct = default);
    Task<List<TikTokCampaignResponse>> GetCampaignsAsync(Guid connectionId, CancellationToken ct = default);
    Task<string> CreateAdGroupAsync(Guid connectionId, TikTokAdGroupRequest request, CancellationToken ct = default);
    Task<TikTokAdGroupResponse> GetAdGroupAsync(Guid connectionId, string adGroupId, CancellationToken ct = default);
    Task<string> CreateAdAsync(Guid connectionId, TikTokAdRequest request, CancellationToken ct = default);
    Task<TikTokAdResponse> GetAdAsync(Guid connectionId, string adId, CancellationToken ct = default);

    Task<TikTokAnalyticsResponse> GetAnalyticsAsync(Guid connectionId, TikTokAnalyticsRequest request, CancellationToken ct = default);

    /// <summary>
    /// Spark and carousel ads take their own request types rather than the general TikTokAdRequest
    /// that CreateAdAsync uses.
    /// </summary>
    Task<string> CreateSparkAdAsync(Guid connectionId, TikTokSparkAdRequest request, CancellationToken ct = default);
    Task<string> CreateCarouselAdAsync(Guid connectionId, TikTokCarouselAdRequest request, CancellationToken ct = default);
}
