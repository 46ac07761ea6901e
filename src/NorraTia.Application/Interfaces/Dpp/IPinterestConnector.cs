/*
 * Declares Pinterest operations for organic pins and boards, media upload, paid campaigns and ad
 * groups, analytics, and carousel, collections and shopping formats. Each call takes a Guid
 * connectionId and an optional CancellationToken. Create methods return a string, and the matching
 * get, update and delete methods take a string id.
 */
using NorraTia.Application.DTOs.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

public interface IPinterestConnector
{
    Task<string> CreatePinAsync(Guid connectionId, PinterestPinRequest request, CancellationToken ct = default);
    Task<PinterestPinResponse> GetPinAsync(Guid connectionId, string pinId, CancellationToken ct = default);
    Task UpdatePinAsync(Guid connectionId, string pinId, PinterestPinRequest request, CancellationToken ct = default);
    Task DeletePinAsync(Guid connectionId, string pinId, CancellationToken ct = default);
    Task<List<PinterestBoardResponse>> GetBoardsAsync(Guid connectionId, CancellationToken ct = default);
    Task<string> CreateBoardAsync(Guid connectionId, PinterestBoardRequest request, CancellationToken ct = default);
    /// <summary>
    /// One upload method takes both a fileName and an explicit mediaType string alongside the
    /// Stream, rather than separate image and video methods as LinkedIn and Meta have.
    /// </summary>
    Task<string> UploadMediaAsync(Guid connectionId, Stream content, string fileName, string mediaType, CancellationToken ct = default);

    Task<string> CreateCampaignAsync(Guid connectionId, PinterestCampaignRequest request, CancellationToken ct = default);
    Task UpdateCampaignAsync(Guid connectionId, string campaignId, PinterestCampaignRequest request, CancellationToken ct = default);
    Task<PinterestCampaignResponse> GetCampaignAsync(Guid connectionId, string campaignId, CancellationToken ct = default);
    Task<List<PinterestCampaignResponse>> GetCampaignsAsync(Guid connectionId, CancellationToken ct = default);
    /// <summary>
    /// Ad groups have only create and get here, with no update or delete.
    /// </summary>
    Task<string> CreateAdGroupAsync(Guid connectionId, PinterestAdGroupRequest request, CancellationToken ct = default);
    Task<PinterestAdGroupResponse> GetAdGroupAsync(Guid connectionId, string adGroupId, CancellationToken ct = default);

    Task<PinterestAnalyticsResponse> GetAnalyticsAsync(Guid connectionId, PinterestAnalyticsRequest request, CancellationToken ct = default);

    Task<string> CreateCarouselPinAsync(Guid connectionId, PinterestCarouselRequest request, CancellationToken ct = default);
    Task<string> CreateCollectionsPinAsync(Guid connectionId, PinterestCollectionsRequest request, CancellationToken ct = default);
    /// <summary>
    /// Each special format has its own request type. PinterestAssetSpecs holds carousel card bounds
    /// of 2 and 5.
    /// </summary>
    Task<string> CreateShoppingAdAsync(Guid connectionId, PinterestShoppingAdRequest request, CancellationToken ct = default);
}
