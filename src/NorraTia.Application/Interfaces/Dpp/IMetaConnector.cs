/*
 * Declares the Meta operations the application layer relies on. They cover campaigns, ad sets and
 * ads, media upload, insights, Facebook page posts and comments, Instagram publishing, comments
 * and messages, page metadata, business assets and catalogs, and richer ad formats. Each method is
 * keyed by a Guid connectionId and accepts an optional CancellationToken. Campaigns, ad sets and
 * ads each have a create method returning a string and a get method taking a string id, so callers
 * pass the created string on.
 */
using NorraTia.Application.DTOs.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

public interface IMetaConnector
{
    Task<string> CreateCampaignAsync(Guid connectionId, MetaCampaignRequest request, CancellationToken ct = default);
    Task UpdateCampaignAsync(Guid connectionId, string campaignId, MetaCampaignRequest request, CancellationToken ct = default);
    /// <summary>
    /// A status change is its own call taking a raw status string, so a campaign's status can
    /// change without sending a full MetaCampaignRequest as UpdateCampaignAsync does.
    /// </summary>
    Task UpdateCampaignStatusAsync(Guid connectionId, string campaignId, string status, CancellationToken ct = default);
    Task<MetaCampaignResponse> GetCampaignAsync(Guid connectionId, string campaignId, CancellationToken ct = default);
    Task<List<MetaCampaignResponse>> GetCampaignsAsync(Guid connectionId, CancellationToken ct = default);

    Task<string> CreateAdSetAsync(Guid connectionId, MetaAdSetRequest request, CancellationToken ct = default);
    Task UpdateAdSetAsync(Guid connectionId, string adSetId, MetaAdSetRequest request, CancellationToken ct = default);
    Task<MetaAdSetResponse> GetAdSetAsync(Guid connectionId, string adSetId, CancellationToken ct = default);

    Task<string> CreateAdAsync(Guid connectionId, MetaAdRequest request, CancellationToken ct = default);
    Task<MetaAdResponse> GetAdAsync(Guid connectionId, string adId, CancellationToken ct = default);

    Task<string> UploadImageAsync(Guid connectionId, Stream image, string fileName, CancellationToken ct = default);
    Task<string> UploadVideoAsync(Guid connectionId, Stream video, string fileName, CancellationToken ct = default);

    /// <summary>
    /// Takes a generic objectId rather than a typed campaign, ad set or ad id, and reads the query
    /// shape from MetaInsightsRequest, which GetPageInsightsAsync below also reuses for pages.
    /// </summary>
    Task<MetaInsightsResponse> GetInsightsAsync(Guid connectionId, string objectId, MetaInsightsRequest request, CancellationToken ct = default);

    Task<string> PublishPostAsync(Guid connectionId, MetaPostRequest request, CancellationToken ct = default);
    Task<MetaPostResponse> GetPostAsync(Guid connectionId, string postId, CancellationToken ct = default);
    Task DeletePostAsync(Guid connectionId, string postId, CancellationToken ct = default);

    Task<List<MetaAudienceResponse>> GetCustomAudiencesAsync(Guid connectionId, CancellationToken ct = default);
    Task<List<MetaPageResponse>> GetPagesAsync(Guid connectionId, CancellationToken ct = default);
    Task<MetaPageInsightsResponse> GetPageInsightsAsync(Guid connectionId, string pageId, MetaInsightsRequest request, CancellationToken ct = default);
    Task<List<MetaCommentResponse>> GetCommentsAsync(Guid connectionId, string postId, CancellationToken ct = default);
    /// <summary>
    /// Replies take a commentId plus plain message text and return a string. The Instagram reply
    /// and delete methods below follow the same pair for Instagram comment ids.
    /// </summary>
    Task<string> ReplyToCommentAsync(Guid connectionId, string commentId, string message, CancellationToken ct = default);
    Task DeleteCommentAsync(Guid connectionId, string commentId, CancellationToken ct = default);

    Task<List<MetaInstagramAccountResponse>> GetInstagramAccountsAsync(Guid connectionId, CancellationToken ct = default);
    Task<string> PublishInstagramPostAsync(Guid connectionId, MetaInstagramPostRequest request, CancellationToken ct = default);
    /// <summary>
    /// GetInstagramAccountsAsync is the one method here that lists Instagram accounts. The
    /// account-scoped reads take the accountId as a string, and comments and messages are read by
    /// mediaId or conversationId.
    /// </summary>
    Task<MetaInstagramInsightsResponse> GetInstagramInsightsAsync(Guid connectionId, string accountId, CancellationToken ct = default);
    Task<List<MetaInstagramCommentResponse>> GetInstagramCommentsAsync(Guid connectionId, string mediaId, CancellationToken ct = default);
    Task<string> ReplyToInstagramCommentAsync(Guid connectionId, string commentId, string message, CancellationToken ct = default);
    Task DeleteInstagramCommentAsync(Guid connectionId, string commentId, CancellationToken ct = default);
    Task<List<MetaInstagramConversationResponse>> GetInstagramConversationsAsync(Guid connectionId, string accountId, CancellationToken ct = default);
    Task<List<MetaInstagramMessageResponse>> GetInstagramMessagesAsync(Guid connectionId, string conversationId, CancellationToken ct = default);
    /// <summary>
    /// Takes only a recipientId and text, with no accountId or conversationId, so the sending
    /// account is not passed explicitly.
    /// </summary>
    Task<string> SendInstagramMessageAsync(Guid connectionId, string recipientId, string message, CancellationToken ct = default);

    Task<MetaPageMetadataResponse> GetPageMetadataAsync(Guid connectionId, string pageId, CancellationToken ct = default);
    /// <summary>
    /// Page metadata has only a read and update pair, both keyed by pageId, with no create or
    /// delete.
    /// </summary>
    Task UpdatePageMetadataAsync(Guid connectionId, string pageId, MetaPageMetadataRequest request, CancellationToken ct = default);

    Task<List<MetaBusinessAssetResponse>> GetBusinessAssetsAsync(Guid connectionId, CancellationToken ct = default);
    Task<List<MetaAdAccountResponse>> GetAdAccountsAsync(Guid connectionId, CancellationToken ct = default);
    Task<List<MetaProductCatalogResponse>> GetProductCatalogsAsync(Guid connectionId, CancellationToken ct = default);
    Task<string> CreateProductCatalogAsync(Guid connectionId, MetaProductCatalogRequest request, CancellationToken ct = default);
    /// <summary>
    /// Products are added to and listed from a catalog by catalogId, which is the same string type
    /// that CreateProductCatalogAsync returns.
    /// </summary>
    Task<string> AddProductToCatalogAsync(Guid connectionId, string catalogId, MetaCatalogProductRequest request, CancellationToken ct = default);
    Task<List<MetaCatalogProductResponse>> GetCatalogProductsAsync(Guid connectionId, string catalogId, CancellationToken ct = default);

    Task<string> CreateCarouselAdAsync(Guid connectionId, MetaCarouselAdRequest request, CancellationToken ct = default);
    Task<string> CreateCollectionAdAsync(Guid connectionId, MetaCollectionAdRequest request, CancellationToken ct = default);
    Task<string> CreateStoriesAdAsync(Guid connectionId, MetaStoriesAdRequest request, CancellationToken ct = default);
    Task<string> CreateLeadFormAsync(Guid connectionId, MetaLeadFormRequest request, CancellationToken ct = default);
    /// <summary>
    /// Lead forms are listed per pageId, while CreateLeadFormAsync takes only its request object.
    /// </summary>
    Task<List<MetaLeadFormResponse>> GetLeadFormsAsync(Guid connectionId, string pageId, CancellationToken ct = default);
}
