/*
 * Declares blog post operations in two groups: public reads, which deal only in published posts,
 * and administrative calls over all posts. Every call returns a Result wrapper, so callers must
 * check it for success instead of relying on an exception or a null.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Public editorial blog — posts created and published by platform
/// administrators. Slug availability + full CRUD + publish/feature lifecycle
/// + the public-read paths.
/// </summary>
public interface IPlatformBlogService
{
    /// <summary>
    /// The public listing defaults to page 1 with 10 posts per page; the category filter is
    /// optional.
    /// </summary>
    Task<Result<List<PlatformBlogPost>>> GetPublishedPostsAsync(int page = 1, int pageSize = 10, PlatformBlogCategory? category = null, CancellationToken cancellationToken = default);
    Task<Result<PlatformBlogPost>> GetPublishedPostBySlugAsync(string slug, CancellationToken cancellationToken = default);
    Task<Result<PlatformBlogPost>> GetFeaturedPostAsync(CancellationToken cancellationToken = default);
    Task<Result<List<PlatformBlogPost>>> GetRecentPostsAsync(int count = 5, CancellationToken cancellationToken = default);
    Task<Result<int>> GetPublishedPostCountAsync(PlatformBlogCategory? category = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The admin listing defaults to 20 posts per page. isPublished is a nullable filter, so this
    /// one call can cover published posts, unpublished posts, or both.
    /// </summary>
    Task<Result<List<PlatformBlogPost>>> GetAllPostsAsync(int page = 1, int pageSize = 20, bool? isPublished = null, CancellationToken cancellationToken = default);
    Task<Result<PlatformBlogPost>> GetPostByIdAsync(Guid postId, CancellationToken cancellationToken = default);
    Task<Result<PlatformBlogPost>> CreatePostAsync(string title, string slug, string content, PlatformBlogCategory category, string? excerpt = null, string? featuredImageUrl = null, string? tags = null, string? metaDescription = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same fields as CreatePostAsync. Title, slug, content and category are always
    /// required, so an update resends them instead of patching individual fields.
    /// </summary>
    Task<Result<PlatformBlogPost>> UpdatePostAsync(Guid postId, string title, string slug, string content, PlatformBlogCategory category, string? excerpt = null, string? featuredImageUrl = null, string? tags = null, string? metaDescription = null, CancellationToken cancellationToken = default);
    Task<Result> PublishPostAsync(Guid postId, CancellationToken cancellationToken = default);
    Task<Result> UnpublishPostAsync(Guid postId, CancellationToken cancellationToken = default);
    Task<Result> SetFeaturedAsync(Guid postId, bool isFeatured, CancellationToken cancellationToken = default);
    Task<Result> DeletePostAsync(Guid postId, CancellationToken cancellationToken = default);
    /// <summary>
    /// excludePostId lets a slug check skip one post, so an edited post's own current slug need not
    /// count as taken.
    /// </summary>
    Task<Result<bool>> IsSlugAvailableAsync(string slug, Guid? excludePostId = null, CancellationToken cancellationToken = default);
}
