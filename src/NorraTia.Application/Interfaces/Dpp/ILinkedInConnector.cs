/*
 * Declares the LinkedIn operations the application layer uses. They cover reading the profile and
 * organizations, managing posts and uploaded media, running campaigns and creatives, reading
 * analytics, and building carousel, message and conversation ads and lead-gen forms. Every method
 * takes a Guid connectionId first and an optional CancellationToken last, which defaults to
 * CancellationToken.None. Create and upload methods return a bare string, and the get, update and
 * delete methods take string ids, so callers pass those strings between calls.
 */
using NorraTia.Application.DTOs.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

public interface ILinkedInConnector
{
    Task<LinkedInProfileResponse> GetProfileAsync(Guid connectionId, CancellationToken ct = default);
    Task<List<LinkedInOrganizationResponse>> GetOrganizationsAsync(Guid connectionId, CancellationToken ct = default);

    Task<string> CreatePostAsync(Guid connectionId, LinkedInPostRequest request, CancellationToken ct = default);
    Task<LinkedInPostResponse> GetPostAsync(Guid connectionId, string postId, CancellationToken ct = default);
    Task DeletePostAsync(Guid connectionId, string postId, CancellationToken ct = default);
    /// <summary>
    /// Both uploads read from a Stream the caller supplies and return a string rather than a DTO,
    /// with the file name passed separately from the stream.
    /// </summary>
    Task<string> UploadImageAsync(Guid connectionId, Stream image, string fileName, CancellationToken ct = default);
    Task<string> UploadVideoAsync(Guid connectionId, Stream video, string fileName, CancellationToken ct = default);

    Task<string> CreateCampaignAsync(Guid connectionId, LinkedInCampaignRequest request, CancellationToken ct = default);
    Task UpdateCampaignAsync(Guid connectionId, string campaignId, LinkedInCampaignRequest request, CancellationToken ct = default);
    Task<LinkedInCampaignResponse> GetCampaignAsync(Guid connectionId, string campaignId, CancellationToken ct = default);
    Task<List<LinkedInCampaignResponse>> GetCampaignsAsync(Guid connectionId, CancellationToken ct = default);
    Task<string> CreateCreativeAsync(Guid connectionId, LinkedInCreativeRequest request, CancellationToken ct = default);
    Task<LinkedInCreativeResponse> GetCreativeAsync(Guid connectionId, string creativeId, CancellationToken ct = default);

    Task<LinkedInAnalyticsResponse> GetAnalyticsAsync(Guid connectionId, LinkedInAnalyticsRequest request, CancellationToken ct = default);

    Task<string> CreateCarouselAdAsync(Guid connectionId, LinkedInCarouselAdRequest request, CancellationToken ct = default);
    Task<string> CreateMessageAdAsync(Guid connectionId, LinkedInMessageAdRequest request, CancellationToken ct = default);
    Task<string> CreateConversationAdAsync(Guid connectionId, LinkedInConversationAdRequest request, CancellationToken ct = default);
    Task<string> CreateLeadGenFormAsync(Guid connectionId, LinkedInLeadGenFormRequest request, CancellationToken ct = default);
    /// <summary>
    /// Lead-gen forms are listed per accountId as well as per connection, unlike the other list
    /// calls here, which need only the connection.
    /// </summary>
    Task<List<LinkedInLeadGenFormResponse>> GetLeadGenFormsAsync(Guid connectionId, string accountId, CancellationToken ct = default);
}
