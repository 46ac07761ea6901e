/*
 * Declares the asynchronous contract behind a railroad's public page, covering lookup, publishing,
 * sections, photos, followers, comments, analytics, discovery, blog posts, videos, events,
 * newsletters and virtual tour points. A page is found by slug, username or organization, or made
 * with CreatePageAsync. Its Guid then keys many of the other calls, and child items such as
 * sections, comments or RSVPs are addressed by their own Guids. Lookups that can find nothing
 * return nullable results, while creates and updates hand back the entity.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

public interface IPublicPageService
{
    // Page Management
    Task<PublicRailroadPage?> GetPageBySlugAsync(string urlSlug);
    Task<PublicRailroadPage?> GetPageByUsernameAsync(string username);
    Task<PublicRailroadPage?> GetPageByOrganizationAsync(Guid organizationId);
    /// <summary>
    /// The slug is passed as given and nothing in this signature reports a clash, so
    /// IsUrlSlugAvailableAsync can be called first to check it.
    /// </summary>
    Task<PublicRailroadPage> CreatePageAsync(Guid organizationId, string railroadName, string urlSlug);
    Task<PublicRailroadPage> UpdatePageAsync(PublicRailroadPage page);
    /// <summary>
    /// Publishing and unpublishing return nothing, so callers re-read the page to see its new
    /// state.
    /// </summary>
    Task PublishPageAsync(Guid pageId);
    Task UnpublishPageAsync(Guid pageId);
    Task<bool> IsUrlSlugAvailableAsync(string urlSlug);

    // Privacy Settings
    Task<PublicPagePrivacySettings?> GetPrivacySettingsAsync(Guid pageId);
    Task<PublicPagePrivacySettings> UpdatePrivacySettingsAsync(PublicPagePrivacySettings settings);

    // Content Sections
    Task<IEnumerable<PublicPageSection>> GetPageSectionsAsync(Guid pageId);
    Task<PublicPageSection> AddSectionAsync(Guid pageId, SectionType type, string title, string? content = null);
    Task<PublicPageSection> UpdateSectionAsync(PublicPageSection section);
    Task DeleteSectionAsync(Guid sectionId);
    /// <summary>
    /// Takes the section Guids as an ordered List, so the list order is the order requested; the
    /// photo, video and tour reorder calls have the same shape.
    /// </summary>
    Task ReorderSectionsAsync(Guid pageId, List<Guid> sectionIds);

    // Photo Gallery
    Task<IEnumerable<PublicPagePhoto>> GetPagePhotosAsync(Guid pageId);
    Task<PublicPagePhoto> AddPhotoAsync(Guid pageId, Guid photoId, string? caption = null);
    Task<PublicPagePhoto> UpdatePhotoAsync(PublicPagePhoto photo);
    /// <summary>
    /// Takes the Guid of the PublicPagePhoto link, not the photoId that was passed to
    /// AddPhotoAsync.
    /// </summary>
    Task RemovePhotoAsync(Guid publicPagePhotoId);
    Task ReorderPhotosAsync(Guid pageId, List<Guid> photoIds);

    // Followers
    Task<IEnumerable<PublicPageFollower>> GetFollowersAsync(Guid pageId);
    /// <summary>
    /// A follower is identified by userId, email or both, and all are optional; the same values
    /// should be passed to UnfollowPageAsync and IsFollowingAsync to refer to the same follower.
    /// </summary>
    Task<PublicPageFollower> FollowPageAsync(Guid pageId, Guid? userId = null, string? email = null);
    Task UnfollowPageAsync(Guid pageId, Guid? userId = null, string? email = null);
    Task<bool> IsFollowingAsync(Guid pageId, Guid? userId = null, string? email = null);
    Task<int> GetFollowerCountAsync(Guid pageId);

    // Comments
    Task<IEnumerable<PublicPageComment>> GetCommentsAsync(Guid pageId, bool includeUnapproved = false);
    Task<PublicPageComment> AddCommentAsync(Guid pageId, string content, Guid? userId = null, string? authorName = null, string? authorEmail = null);
    Task<PublicPageComment> ApproveCommentAsync(Guid commentId, Guid approvedByUserId);
    Task DeleteCommentAsync(Guid commentId);
    /// <summary>
    /// Unlike AddCommentAsync there is no pageId, guest name or guest email, so the reply reaches
    /// its page only through the parent comment.
    /// </summary>
    Task<PublicPageComment> ReplyToCommentAsync(Guid parentCommentId, string content, Guid? userId = null);

    // Analytics
    Task RecordPageViewAsync(Guid pageId, string? ipAddress = null, string? userAgent = null);
    Task<PublicPageAnalytic> GetAnalyticsAsync(Guid pageId, DateTime date);
    Task<IEnumerable<PublicPageAnalytic>> GetAnalyticsRangeAsync(Guid pageId, DateTime startDate, DateTime endDate);
    /// <summary>
    /// Values are typed object, so callers must cast each entry by its key.
    /// </summary>
    Task<Dictionary<string, object>> GetAnalyticsSummaryAsync(Guid pageId);

    // Discovery/Search
    Task<IEnumerable<PublicRailroadPage>> GetRecentPagesAsync(int count = 10);
    Task<IEnumerable<PublicRailroadPage>> GetPopularPagesAsync(int count = 10);
    Task<IEnumerable<PublicRailroadPage>> SearchPagesAsync(string query);
    Task<IEnumerable<PublicRailroadPage>> GetPagesByScaleAsync(string scale);
    Task<IEnumerable<PublicRailroadPage>> GetPagesByEraAsync(string era);

    // === Media & Engagement ===

    // Blog
    Task<IEnumerable<PublicPageBlogPost>> GetBlogPostsAsync(Guid pageId, bool publishedOnly = true);
    Task<PublicPageBlogPost?> GetBlogPostBySlugAsync(Guid pageId, string slug);
    Task<PublicPageBlogPost> CreateBlogPostAsync(Guid pageId, Guid authorId, string title, string content, BlogPostCategory category);
    Task<PublicPageBlogPost> UpdateBlogPostAsync(PublicPageBlogPost post);
    Task PublishBlogPostAsync(Guid postId);
    Task DeleteBlogPostAsync(Guid postId);

    // Videos
    Task<IEnumerable<PublicPageVideo>> GetVideosAsync(Guid pageId);
    /// <summary>
    /// videoId here is a string paired with a VideoPlatform, while RemoveVideoAsync's videoId is a
    /// Guid, so the two are different identifiers.
    /// </summary>
    Task<PublicPageVideo> AddVideoAsync(Guid pageId, string title, string videoId, VideoPlatform platform, VideoCategory category);
    Task<PublicPageVideo> UpdateVideoAsync(PublicPageVideo video);
    Task RemoveVideoAsync(Guid videoId);
    Task ReorderVideosAsync(Guid pageId, List<Guid> videoIds);

    // Events
    Task<IEnumerable<PublicPageEvent>> GetEventsAsync(Guid pageId, bool upcomingOnly = false);
    Task<PublicPageEvent?> GetEventAsync(Guid eventId);
    Task<PublicPageEvent> CreateEventAsync(Guid pageId, string title, string description, EventType type, DateTime startDateTime);
    Task<PublicPageEvent> UpdateEventAsync(PublicPageEvent evt);
    Task CancelEventAsync(Guid eventId, string reason);
    Task<PublicPageEventRsvp> RsvpToEventAsync(Guid eventId, string name, string email, int guests = 1, Guid? userId = null);
    Task CancelRsvpAsync(Guid rsvpId);
    Task<IEnumerable<PublicPageEventRsvp>> GetEventRsvpsAsync(Guid eventId);

    // Newsletter
    Task<PublicPageNewsletter> SubscribeToNewsletterAsync(Guid pageId, string email, string? name = null, Guid? userId = null);
    Task UnsubscribeFromNewsletterAsync(Guid pageId, string email);
    /// <summary>
    /// Confirmation takes only the token, so the token alone has to identify the subscription made
    /// by SubscribeToNewsletterAsync.
    /// </summary>
    Task ConfirmNewsletterSubscriptionAsync(string confirmationToken);
    Task<IEnumerable<PublicPageNewsletter>> GetNewsletterSubscribersAsync(Guid pageId, bool activeOnly = true);
    Task UpdateNewsletterPreferencesAsync(Guid subscriberId, NewsletterFrequency frequency, NewsletterTopics topics);

    // Virtual Tour
    Task<IEnumerable<PublicPageVirtualTour>> GetVirtualTourPointsAsync(Guid pageId);
    Task<PublicPageVirtualTour> AddVirtualTourPointAsync(Guid pageId, string title, string photoUrl, TourPointType type);
    Task<PublicPageVirtualTour> UpdateVirtualTourPointAsync(PublicPageVirtualTour point);
    Task RemoveVirtualTourPointAsync(Guid pointId);
    Task ReorderVirtualTourAsync(Guid pageId, List<Guid> pointIds);
}
