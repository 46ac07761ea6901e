/*
 * Declares Google Ads and YouTube operations in which every member is asynchronous, takes a
 * connection Guid first and accepts an optional cancellation token. Every create and add method
 * returns a string, while the update, get and remove methods take string identifiers or resource
 * names alongside the connection. Several request DTOs are shared between a create or upload call
 * and its matching update call, so changing one request type affects both paths. No state is
 * declared here, so the connection Guid is the only thing that selects what each call acts on.
 */
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Interface for Google Ads and YouTube connector operations.
/// Provides Google Ads campaign management and YouTube Data API operations.
/// </summary>
public interface IGoogleConnector
{
    // Google Ads Campaign Management
    Task<string> CreateCampaignAsync(Guid connectionId, GoogleCampaignRequest request, CancellationToken ct = default);
    Task UpdateCampaignAsync(Guid connectionId, string campaignId, GoogleCampaignRequest request, CancellationToken ct = default);
    /// <summary>
    /// The status is a plain string rather than an enum, so this signature does not restrict which
    /// values a caller may pass.
    /// </summary>
    Task UpdateCampaignStatusAsync(Guid connectionId, string campaignId, string status, CancellationToken ct = default);
    Task<GoogleCampaignResponse> GetCampaignAsync(Guid connectionId, string campaignId, CancellationToken ct = default);
    /// <summary>
    /// Only the connection is passed, so the set of campaigns returned depends solely on that
    /// connection.
    /// </summary>
    Task<List<GoogleCampaignResponse>> GetCampaignsAsync(Guid connectionId, CancellationToken ct = default);

    // Ad Group Management
    Task<string> CreateAdGroupAsync(Guid connectionId, GoogleAdGroupRequest request, CancellationToken ct = default);
    /// <summary>
    /// Reuses the same GoogleAdGroupRequest as CreateAdGroupAsync, with the ad group chosen by its
    /// string id.
    /// </summary>
    Task UpdateAdGroupAsync(Guid connectionId, string adGroupId, GoogleAdGroupRequest request, CancellationToken ct = default);
    Task<GoogleAdGroupResponse> GetAdGroupAsync(Guid connectionId, string adGroupId, CancellationToken ct = default);

    // Ad Management
    Task<string> CreateAdAsync(Guid connectionId, GoogleAdRequest request, CancellationToken ct = default);
    Task<GoogleAdResponse> GetAdAsync(Guid connectionId, string adId, CancellationToken ct = default);

    // Asset Management
    Task<string> UploadAssetAsync(Guid connectionId, Stream content, string fileName, string assetType, CancellationToken ct = default);

    // Analytics/Reporting
    Task<GoogleMetricsResponse> GetMetricsAsync(Guid connectionId, string resourceName, GoogleMetricsRequest request, CancellationToken ct = default);

    // YouTube Data API
    Task<string> UploadVideoAsync(Guid connectionId, Stream video, YouTubeVideoRequest request, CancellationToken ct = default);
    Task<YouTubeVideoResponse> GetVideoAsync(Guid connectionId, string videoId, CancellationToken ct = default);
    /// <summary>
    /// Reuses YouTubeVideoRequest from UploadVideoAsync, so one request shape serves both uploading
    /// and updating a video.
    /// </summary>
    Task UpdateVideoAsync(Guid connectionId, string videoId, YouTubeVideoRequest request, CancellationToken ct = default);
    Task DeleteVideoAsync(Guid connectionId, string videoId, CancellationToken ct = default);
    /// <summary>
    /// No channel id is passed, so the channel returned is determined by the connection alone.
    /// </summary>
    Task<YouTubeChannelResponse> GetChannelAsync(Guid connectionId, CancellationToken ct = default);
    /// <summary>
    /// When maxResults is omitted, the default of 10 applies.
    /// </summary>
    Task<List<YouTubeVideoResponse>> GetChannelVideosAsync(Guid connectionId, int maxResults = 10, CancellationToken ct = default);

    // YouTube Analytics
    Task<YouTubeAnalyticsResponse> GetChannelAnalyticsAsync(Guid connectionId, DateTime startDate, DateTime endDate, CancellationToken ct = default);

    // Performance Max Campaign Support
    Task<string> CreateAssetGroupAsync(Guid connectionId, GoogleAssetGroupRequest request, CancellationToken ct = default);
    Task UpdateAssetGroupAsync(Guid connectionId, string assetGroupId, GoogleAssetGroupRequest request, CancellationToken ct = default);
    Task<GoogleAssetGroupResponse> GetAssetGroupAsync(Guid connectionId, string assetGroupId, CancellationToken ct = default);
    /// <summary>
    /// Lists asset groups for one campaign id, whereas GetAssetGroupAsync looks up a single group
    /// by its own id.
    /// </summary>
    Task<List<GoogleAssetGroupResponse>> GetAssetGroupsAsync(Guid connectionId, string campaignId, CancellationToken ct = default);
    Task<string> AddAssetToGroupAsync(Guid connectionId, string assetGroupId, GoogleAssetGroupAssetRequest request, CancellationToken ct = default);
    /// <summary>
    /// Takes a resource name string rather than the assetGroupId that AddAssetToGroupAsync
    /// receives.
    /// </summary>
    Task RemoveAssetFromGroupAsync(Guid connectionId, string assetGroupResourceName, CancellationToken ct = default);
    Task<string> CreatePerformanceMaxCampaignAsync(Guid connectionId, GooglePerformanceMaxRequest request, CancellationToken ct = default);

    // Keyword Planning & SEO
    Task<GoogleKeywordPlanResponse> GenerateKeywordIdeasAsync(Guid connectionId, GoogleKeywordPlanRequest request, CancellationToken ct = default);
    Task<GoogleKeywordForecastResponse> GetKeywordForecastAsync(Guid connectionId, GoogleKeywordForecastRequest request, CancellationToken ct = default);

    // Shopping Campaigns
    Task<string> CreateShoppingCampaignAsync(Guid connectionId, GoogleShoppingCampaignRequest request, CancellationToken ct = default);
    /// <summary>
    /// Product groups are listed per ad group id rather than per campaign.
    /// </summary>
    Task<List<GoogleProductGroupResponse>> GetProductGroupsAsync(Guid connectionId, string adGroupId, CancellationToken ct = default);
    Task<string> CreateProductGroupAsync(Guid connectionId, GoogleProductGroupRequest request, CancellationToken ct = default);

    // Demand Gen Campaigns
    Task<string> CreateDemandGenCampaignAsync(Guid connectionId, GoogleDemandGenCampaignRequest request, CancellationToken ct = default);
    Task<string> CreateDemandGenAdAsync(Guid connectionId, GoogleDemandGenAdRequest request, CancellationToken ct = default);

    // Customer Match & Audience Segmentation
    Task<string> CreateCustomerMatchAudienceAsync(Guid connectionId, GoogleCustomerMatchRequest request, CancellationToken ct = default);
    Task<string> AddCustomerMatchMembersAsync(Guid connectionId, string audienceResourceName, GoogleCustomerMatchMembersRequest request, CancellationToken ct = default);
    /// <summary>
    /// Uses the same members request type as AddCustomerMatchMembersAsync and addresses the
    /// audience by resource name, but returns no string.
    /// </summary>
    Task RemoveCustomerMatchMembersAsync(Guid connectionId, string audienceResourceName, GoogleCustomerMatchMembersRequest request, CancellationToken ct = default);
    Task<List<GoogleAudienceResponse>> GetAudiencesAsync(Guid connectionId, CancellationToken ct = default);
}
