/*
 * Declares Reddit operations for ads, campaigns and ad groups, organic post submission, interest
 * and community lookups, and carousel or conversation ad formats. Every method takes a Guid
 * connectionId and an optional CancellationToken. Ads have the fullest lifecycle here, with list,
 * get, create, update, delete and per-ad metrics, while campaigns and ad groups have fewer
 * operations.
 */
using NorraTia.Application.DTOs.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

public interface IRedditConnector
{
    Task<List<RedditAdResponse>> GetAdsAsync(Guid connectionId, CancellationToken ct = default);
    Task<RedditAdResponse> GetAdAsync(Guid connectionId, string adId, CancellationToken ct = default);
    /// <summary>
    /// Metrics are fetched per adId, shaped by a RedditMetricsRequest, rather than per campaign or
    /// account.
    /// </summary>
    Task<RedditMetricsResponse> GetMetricsAsync(Guid connectionId, string adId, RedditMetricsRequest request, CancellationToken ct = default);

    Task<string> CreateCampaignAsync(Guid connectionId, RedditCampaignRequest request, CancellationToken ct = default);
    Task UpdateCampaignAsync(Guid connectionId, string campaignId, RedditCampaignRequest request, CancellationToken ct = default);
    Task<RedditCampaignResponse> GetCampaignAsync(Guid connectionId, string campaignId, CancellationToken ct = default);
    Task<string> CreateAdGroupAsync(Guid connectionId, RedditAdGroupRequest request, CancellationToken ct = default);
    Task<RedditAdGroupResponse> GetAdGroupAsync(Guid connectionId, string adGroupId, CancellationToken ct = default);
    Task<string> CreateAdAsync(Guid connectionId, RedditAdRequest request, CancellationToken ct = default);
    Task UpdateAdAsync(Guid connectionId, string adId, RedditAdRequest request, CancellationToken ct = default);
    Task DeleteAdAsync(Guid connectionId, string adId, CancellationToken ct = default);

    /// <summary>
    /// Organic posts go through SubmitPostAsync, which returns a string of the same type that
    /// GetPostAsync and DeletePostAsync take as postId.
    /// </summary>
    Task<string> SubmitPostAsync(Guid connectionId, RedditPostRequest request, CancellationToken ct = default);
    Task<RedditPostResponse> GetPostAsync(Guid connectionId, string postId, CancellationToken ct = default);
    Task DeletePostAsync(Guid connectionId, string postId, CancellationToken ct = default);

    Task<List<RedditInterest>> GetInterestsAsync(Guid connectionId, CancellationToken ct = default);
    /// <summary>
    /// Interests are listed with no arguments, while communities are searched by a free-text query
    /// string.
    /// </summary>
    Task<List<RedditCommunity>> SearchCommunitiesAsync(Guid connectionId, string query, CancellationToken ct = default);

    Task<string> CreateCarouselAdAsync(Guid connectionId, RedditCarouselAdRequest request, CancellationToken ct = default);
    Task<string> CreateConversationAdAsync(Guid connectionId, RedditConversationAdRequest request, CancellationToken ct = default);
}
