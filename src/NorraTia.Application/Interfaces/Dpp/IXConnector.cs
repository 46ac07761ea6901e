/*
 * Declares X operations for user lookup, posts and threads, media upload, engagement and timeline
 * reads, search, and promoted or carousel ads and campaigns. All methods take a Guid connectionId
 * and an optional CancellationToken.
 */
using NorraTia.Application.DTOs.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

public interface IXConnector
{
    Task<XUserResponse> GetUserAsync(Guid connectionId, CancellationToken ct = default);
    /// <summary>
    /// GetUserAsync takes only the connection, while this overload looks up a user by a username
    /// string.
    /// </summary>
    Task<XUserResponse> GetUserByUsernameAsync(Guid connectionId, string username, CancellationToken ct = default);

    Task<string> CreatePostAsync(Guid connectionId, XPostRequest request, CancellationToken ct = default);
    Task<XPostResponse> GetPostAsync(Guid connectionId, string postId, CancellationToken ct = default);
    Task DeletePostAsync(Guid connectionId, string postId, CancellationToken ct = default);

    /// <summary>
    /// A thread is passed as an ordered List of XPostRequest and yields a single string, not one
    /// per post.
    /// </summary>
    Task<string> CreateThreadAsync(Guid connectionId, List<XPostRequest> posts, CancellationToken ct = default);
    /// <summary>
    /// Media upload takes a mediaType string but no file name, unlike the LinkedIn and Meta
    /// uploads.
    /// </summary>
    Task<string> UploadMediaAsync(Guid connectionId, Stream media, string mediaType, CancellationToken ct = default);

    Task<XEngagementResponse> GetPostEngagementAsync(Guid connectionId, string postId, CancellationToken ct = default);
    Task<List<XPostResponse>> GetUserTimelineAsync(Guid connectionId, int maxResults = 10, CancellationToken ct = default);
    Task<List<XPostResponse>> GetMentionsAsync(Guid connectionId, int maxResults = 10, CancellationToken ct = default);
    /// <summary>
    /// The timeline, mentions and search reads each pass maxResults = 10 when it is omitted.
    /// </summary>
    Task<List<XPostResponse>> SearchPostsAsync(Guid connectionId, string query, int maxResults = 10, CancellationToken ct = default);

    Task<string> CreatePromotedTweetAsync(Guid connectionId, XPromotedAdRequest request, CancellationToken ct = default);
    Task<string> CreateCarouselAdAsync(Guid connectionId, XCarouselAdRequest request, CancellationToken ct = default);
    Task<string> CreateCampaignAsync(Guid connectionId, XCampaignRequest request, CancellationToken ct = default);
}
