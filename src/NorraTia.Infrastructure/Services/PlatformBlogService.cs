/*
 * Manages platform-wide blog posts through TenantDbContext and returns Result wrappers instead of
 * throwing: each public async method catches exceptions, logs them and returns a failure with a
 * generic message. Read queries skip soft-deleted posts (DeletedAt set), and the public ones also
 * skip drafts. Several queries call IgnoreQueryFilters, while the featured, recent and count
 * queries keep whatever global filters the context applies. Write methods load a tracked post,
 * change it, then save. Create and update check slugs through IsSlugAvailableAsync. After a
 * publish is saved, a JSON message goes to a Service Bus queue if the constructor managed to
 * create a client.
 */
using Azure.Messaging.ServiceBus;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for managing platform blog posts including CRUD operations and publishing
/// </summary>
public class PlatformBlogService : IPlatformBlogService
{
    private readonly TenantDbContext _dbContext;
    private readonly ICurrentUserService _currentUserService;
    private readonly Microsoft.Extensions.Logging.ILogger<PlatformBlogService> _logger;
    /// <summary>
    /// Stays null when no connection string is configured or the client constructor throws;
    /// SendBlogPostPublishedMessageAsync checks it and skips sending when it is null.
    /// </summary>
    private readonly ServiceBusClient? _serviceBusClient;
    /// <summary>
    /// Queue name passed to CreateSender on every publish notification.
    /// </summary>
    private const string BlogPostPublishedQueue = "blog-post-published";

    public PlatformBlogService(
        TenantDbContext dbContext,
        ICurrentUserService currentUserService,
        Microsoft.Extensions.Logging.ILogger<PlatformBlogService> logger,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _dbContext = dbContext;
        _currentUserService = currentUserService;
        _logger = logger;

        // Initialize Service Bus client
        var serviceBusConnectionString = configuration.GetConnectionString("ServiceBus")
            ?? configuration.GetConnectionString("servicebus");
        // "ServiceBus" is tried first and "servicebus" only when it is absent; a missing or empty
        // value leaves the client null without logging anything.
        if (!string.IsNullOrEmpty(serviceBusConnectionString))
        {
            try
            {
                _serviceBusClient = new ServiceBusClient(serviceBusConnectionString);
            }
            catch (Exception ex)
            {
                // A constructor exception, such as one for a connection string the client rejects,
                // is only logged, so the service is still built and publishing works without
                // notifications.
                _logger.LogWarning(ex, "Failed to initialize Service Bus client - blog notifications will be disabled");
            }
        }
    }

    /// <summary>
    /// Get paginated list of published blog posts, optionally filtered by category
    /// </summary>
    public async Task<Result<List<PlatformBlogPost>>> GetPublishedPostsAsync(
        int page = 1,
        int pageSize = 10,
        PlatformBlogCategory? category = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // AsNoTracking returns detached entities, so callers changing these posts will not
            // have the changes saved by this context.
            var query = _dbContext.PlatformBlogPosts
                .IgnoreQueryFilters() // Platform-level, no tenant filter
                .Where(p => p.IsPublished && p.DeletedAt == null)
                .AsNoTracking();

            if (category.HasValue)
            {
                query = query.Where(p => p.Category == category.Value);
            }

            // Paging example: page 3 with pageSize 10 skips 20 rows and returns rows 21 to 30,
            // newest PublishedAt first.
            var posts = await query
                .OrderByDescending(p => p.PublishedAt)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync(cancellationToken);

            return Result<List<PlatformBlogPost>>.Success(posts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving published blog posts");
            return Result<List<PlatformBlogPost>>.Failure("Failed to retrieve blog posts");
        }
    }

    /// <summary>
    /// Get a published blog post by its URL slug (for public blog view)
    /// </summary>
    public async Task<Result<PlatformBlogPost>> GetPublishedPostBySlugAsync(
        string slug,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The incoming slug is lowercased before comparing, so "My-Post" matches a stored
            // "my-post"; spaces are not turned into hyphens here.
            var post = await _dbContext.PlatformBlogPosts
                .IgnoreQueryFilters() // Platform-level, no tenant filter
                .Where(p => p.Slug == slug.ToLowerInvariant() && p.IsPublished && p.DeletedAt == null)
                .AsNoTracking()
                .FirstOrDefaultAsync(cancellationToken);

            if (post == null)
            {
                return Result<PlatformBlogPost>.Failure("Blog post not found");
            }

            // Record the view (increment counter)
            try
            {
                // The first query is untracked, so the same Id is loaded again as a tracked
                // entity; without this, the change made by RecordView would not be picked up by
                // SaveChangesAsync.
                var trackedPost = await _dbContext.PlatformBlogPosts
                    .IgnoreQueryFilters()
                    .FirstOrDefaultAsync(p => p.Id == post.Id, cancellationToken);

                if (trackedPost != null)
                {
                    trackedPost.RecordView();
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }
            }
            catch (Exception viewEx)
            {
                // This inner catch keeps a view-count failure from failing the read; the post
                // found above is still returned.
                _logger.LogWarning(viewEx, "Failed to record view for post {PostId}", post.Id);
            }

            // This is the untracked instance from the first query, so nothing RecordView changed
            // on the tracked copy shows up in it.
            return Result<PlatformBlogPost>.Success(post);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving blog post by slug {Slug}", slug);
            return Result<PlatformBlogPost>.Failure("Failed to retrieve blog post");
        }
    }

    /// <summary>
    /// Get the featured blog post for the homepage/blog hero section
    /// </summary>
    public async Task<Result<PlatformBlogPost?>> GetFeaturedPostAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // If more than one post is featured, the one with the latest PublishedAt wins.
            var post = await _dbContext.PlatformBlogPosts
                .Where(p => p.IsFeatured && p.IsPublished && p.DeletedAt == null)
                .OrderByDescending(p => p.PublishedAt)
                .AsNoTracking()
                .FirstOrDefaultAsync(cancellationToken);

            // No featured post is not an error: the result succeeds with a null value.
            return Result<PlatformBlogPost?>.Success(post);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving featured blog post");
            return Result<PlatformBlogPost?>.Failure("Failed to retrieve featured post");
        }
    }

    /// <summary>
    /// Get the most recent published blog posts for sidebar/footer display
    /// </summary>
    public async Task<Result<List<PlatformBlogPost>>> GetRecentPostsAsync(
        int count = 5,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Returns up to count posts, newest first; count 0 gives an empty list.
            var posts = await _dbContext.PlatformBlogPosts
                .Where(p => p.IsPublished && p.DeletedAt == null)
                .OrderByDescending(p => p.PublishedAt)
                .Take(count)
                .AsNoTracking()
                .ToListAsync(cancellationToken);

            return Result<List<PlatformBlogPost>>.Success(posts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving recent blog posts");
            return Result<List<PlatformBlogPost>>.Failure("Failed to retrieve recent posts");
        }
    }

    /// <summary>
    /// Get total count of published blog posts for pagination
    /// </summary>
    public async Task<Result<int>> GetPublishedPostCountAsync(
        PlatformBlogCategory? category = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Uses the same published, not-deleted and optional category conditions as
            // GetPublishedPostsAsync, so callers can derive the page count, e.g. 23 posts at 10
            // per page gives 3 pages.
            var query = _dbContext.PlatformBlogPosts
                .Where(p => p.IsPublished && p.DeletedAt == null);

            if (category.HasValue)
            {
                query = query.Where(p => p.Category == category.Value);
            }

            var count = await query.CountAsync(cancellationToken);

            return Result<int>.Success(count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error counting published blog posts");
            return Result<int>.Failure("Failed to count posts");
        }
    }

    /// <summary>
    /// Get all blog posts for admin view (including drafts)
    /// </summary>
    public async Task<Result<List<PlatformBlogPost>>> GetAllPostsAsync(
        int page = 1,
        int pageSize = 20,
        bool? isPublished = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Drafts are included here, but soft-deleted posts are still excluded.
            var query = _dbContext.PlatformBlogPosts
                .IgnoreQueryFilters() // Platform-level, no tenant filter
                .Where(p => p.DeletedAt == null)
                .AsNoTracking();

            // Null returns drafts and published posts together; true or false narrows to one
            // state.
            if (isPublished.HasValue)
            {
                query = query.Where(p => p.IsPublished == isPublished.Value);
            }

            // Sorted by CreatedAt rather than PublishedAt, so drafts are ordered by when they were
            // created.
            var posts = await query
                .OrderByDescending(p => p.CreatedAt)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync(cancellationToken);

            return Result<List<PlatformBlogPost>>.Success(posts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving all blog posts for admin");
            return Result<List<PlatformBlogPost>>.Failure("Failed to retrieve posts");
        }
    }

    /// <summary>
    /// Get a blog post by ID for editing
    /// </summary>
    public async Task<Result<PlatformBlogPost>> GetPostByIdAsync(
        Guid postId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Platform admins need access to blog posts without tenant filter
            var post = await _dbContext.PlatformBlogPosts
                .IgnoreQueryFilters()
                .Where(p => p.Id == postId && p.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            // A soft-deleted post is reported as not found, the same as an unknown Id; a found
            // post is tracked by the context.
            if (post == null)
            {
                return Result<PlatformBlogPost>.Failure("Blog post not found");
            }

            return Result<PlatformBlogPost>.Success(post);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving blog post {PostId}", postId);
            return Result<PlatformBlogPost>.Failure("Failed to retrieve blog post");
        }
    }

    /// <summary>
    /// Create a new blog post in draft status
    /// </summary>
    public async Task<Result<PlatformBlogPost>> CreatePostAsync(
        string title,
        string slug,
        string content,
        PlatformBlogCategory category,
        string? excerpt = null,
        string? featuredImageUrl = null,
        string? tags = null,
        string? metaDescription = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Check slug uniqueness
            var slugResult = await IsSlugAvailableAsync(slug, cancellationToken: cancellationToken);
            // A failed availability check, such as a database error, is reported the same way as a
            // taken slug.
            if (!slugResult.IsSuccess || !slugResult.Value)
            {
                return Result<PlatformBlogPost>.Failure("Slug is already in use");
            }

            // Author details come from the current user; a null or empty display name falls back
            // to "NorraTia Team".
            var authorId = _currentUserService.UserId;
            var authorName = !string.IsNullOrEmpty(_currentUserService.DisplayName)
                ? _currentUserService.DisplayName
                : "NorraTia Team";

            var post = PlatformBlogPost.Create(
                authorId: authorId,
                authorName: authorName,
                title: title,
                slug: slug,
                content: content,
                category: category);

            // Create takes only the required fields, so the optional ones are set on the new
            // entity before it is added.
            post.Excerpt = excerpt;
            post.FeaturedImageUrl = featuredImageUrl;
            post.Tags = tags;
            post.MetaDescription = metaDescription;

            _dbContext.PlatformBlogPosts.Add(post);
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created blog post {PostId} with title '{Title}'",
                post.Id, title);

            return Result<PlatformBlogPost>.Success(post);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating blog post");
            return Result<PlatformBlogPost>.Failure("Failed to create blog post");
        }
    }

    /// <summary>
    /// Update an existing blog post
    /// </summary>
    public async Task<Result<PlatformBlogPost>> UpdatePostAsync(
        Guid postId,
        string title,
        string slug,
        string content,
        PlatformBlogCategory category,
        string? excerpt = null,
        string? featuredImageUrl = null,
        string? tags = null,
        string? metaDescription = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var post = await _dbContext.PlatformBlogPosts
                .IgnoreQueryFilters()
                .Where(p => p.Id == postId && p.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (post == null)
            {
                return Result<PlatformBlogPost>.Failure("Blog post not found");
            }

            // Check slug uniqueness if changed
            if (post.Slug != slug.ToLowerInvariant())
            {
                // Runs only when the lowercased input differs from the stored slug. It excludes
                // this post's own Id so its current slug does not count as taken. For example,
                // stored "intro" and input "Intro" compare equal, so no check runs and the slug is
                // left as is.
                var slugResult = await IsSlugAvailableAsync(slug, postId, cancellationToken);
                if (!slugResult.IsSuccess || !slugResult.Value)
                {
                    return Result<PlatformBlogPost>.Failure("Slug is already in use");
                }
                // The stored slug is the input lowercased, with no other change.
                post.Slug = slug.ToLowerInvariant();
            }

            post.Title = title;
            post.UpdateContent(content);
            post.Category = category;
            // Optional fields are overwritten every time, so passing null, or leaving an argument
            // out, clears an existing excerpt, image URL, tags or meta description.
            post.Excerpt = excerpt;
            post.FeaturedImageUrl = featuredImageUrl;
            post.Tags = tags;
            post.MetaDescription = metaDescription;
            // UpdatedAt is set explicitly in UTC on every successful update, even if no field
            // changed.
            post.UpdatedAt = DateTime.UtcNow;

            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Updated blog post {PostId}", postId);

            return Result<PlatformBlogPost>.Success(post);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating blog post {PostId}", postId);
            return Result<PlatformBlogPost>.Failure("Failed to update blog post");
        }
    }

    /// <summary>
    /// Publish a blog post (make it visible publicly)
    /// </summary>
    public async Task<Result> PublishPostAsync(
        Guid postId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var post = await _dbContext.PlatformBlogPosts
                .IgnoreQueryFilters()
                .Where(p => p.Id == postId && p.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (post == null)
            {
                return Result.Failure("Blog post not found");
            }

            // The publish is saved before the notification goes out, so a message is only sent for
            // a state already written to the database.
            post.Publish();
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Published blog post {PostId}", postId);

            // Send Service Bus notification to trigger newsletter workflow
            await SendBlogPostPublishedMessageAsync(postId, cancellationToken);

            // The helper catches its own send failures, so once SaveChangesAsync succeeds the
            // result is success whether or not the message was sent.
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error publishing blog post {PostId}", postId);
            return Result.Failure("Failed to publish blog post");
        }
    }

    /// <summary>
    /// Send Service Bus message to trigger newsletter workflow when post is published
    /// </summary>
    private async Task SendBlogPostPublishedMessageAsync(Guid postId, CancellationToken cancellationToken)
    {
        // With no client, publishing still succeeds and the notification is skipped with only a
        // debug log.
        if (_serviceBusClient == null)
        {
            _logger.LogDebug("Service Bus client not configured - skipping blog post notification");
            return;
        }

        try
        {
            // A sender is created for each message and disposed by await using when the method
            // exits.
            await using var sender = _serviceBusClient.CreateSender(BlogPostPublishedQueue);

            // The payload is an anonymous object, so the JSON property names follow these member
            // names. PublishedAt is the send time, not a value read from the post.
            var message = new
            {
                PostId = postId,
                PublishedAt = DateTime.UtcNow
            };

            // MessageId combines the post Id with the UTC time to the second, so two publishes of
            // the same post within one second produce the same id. If duplicate detection is
            // turned on for the queue, Service Bus would drop the second message.
            var serviceBusMessage = new ServiceBusMessage(JsonSerializer.Serialize(message))
            {
                ContentType = "application/json",
                Subject = "BlogPostPublished",
                MessageId = $"blog-{postId}-{DateTime.UtcNow:yyyyMMddHHmmss}"
            };

            await sender.SendMessageAsync(serviceBusMessage, cancellationToken);

            _logger.LogInformation(
                "Sent blog post published message to Service Bus for post {PostId}",
                postId);
        }
        catch (Exception ex)
        {
            // Log but don't fail - blog post should still be published even if notification fails
            _logger.LogWarning(ex,
                "Failed to send blog post notification message for post {PostId}",
                postId);
        }
    }

    /// <summary>
    /// Unpublish a blog post (hide from public)
    /// </summary>
    public async Task<Result> UnpublishPostAsync(
        Guid postId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var post = await _dbContext.PlatformBlogPosts
                .IgnoreQueryFilters()
                .Where(p => p.Id == postId && p.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (post == null)
            {
                return Result.Failure("Blog post not found");
            }

            // Unpublishing sends no Service Bus message; only PublishPostAsync notifies.
            post.Unpublish();
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Unpublished blog post {PostId}", postId);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error unpublishing blog post {PostId}", postId);
            return Result.Failure("Failed to unpublish blog post");
        }
    }

    /// <summary>
    /// Set or unset the featured flag on a blog post
    /// </summary>
    public async Task<Result> SetFeaturedAsync(
        Guid postId,
        bool isFeatured,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var post = await _dbContext.PlatformBlogPosts
                .IgnoreQueryFilters()
                .Where(p => p.Id == postId && p.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (post == null)
            {
                return Result.Failure("Blog post not found");
            }

            // If setting as featured, unfeature any other posts first
            if (isFeatured)
            {
                // The target is excluded so it is not cleared and then set again. Drafts are
                // included, so a featured draft also loses its flag.
                var currentFeatured = await _dbContext.PlatformBlogPosts
                    .IgnoreQueryFilters()
                    .Where(p => p.IsFeatured && p.Id != postId && p.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                foreach (var blogPost in currentFeatured)
                {
                    blogPost.SetFeatured(false);
                }
            }

            // Passing false changes only this post and can leave no post featured.
            // GetFeaturedPostAsync then returns success with null. All flag changes, including the
            // ones above, are written by the single SaveChangesAsync below.
            post.SetFeatured(isFeatured);
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Set featured status to {IsFeatured} for post {PostId}",
                isFeatured, postId);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting featured status for blog post {PostId}", postId);
            return Result.Failure("Failed to update featured status");
        }
    }

    /// <summary>
    /// Soft delete a blog post
    /// </summary>
    public async Task<Result> DeletePostAsync(
        Guid postId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var post = await _dbContext.PlatformBlogPosts
                .IgnoreQueryFilters()
                .Where(p => p.Id == postId && p.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (post == null)
            {
                return Result.Failure("Blog post not found");
            }

            // The row is kept but soft-deleted: the lookups in this service filter on DeletedAt ==
            // null. A second delete therefore returns not found, and IsSlugAvailableAsync treats
            // the slug as free again.
            post.DeletedAt = DateTime.UtcNow;
            // DeletedBy stores the string form of the current user's Id.
            post.DeletedBy = _currentUserService.UserId.ToString();
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Deleted blog post {PostId}", postId);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting blog post {PostId}", postId);
            return Result.Failure("Failed to delete blog post");
        }
    }

    /// <summary>
    /// Check if a slug is available (not already in use)
    /// </summary>
    public async Task<Result<bool>> IsSlugAvailableAsync(
        string slug,
        Guid? excludePostId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The slug is normalized before lookup: "My Post" becomes "my-post". Only spaces are
            // replaced, and other characters are kept as they are.
            var normalizedSlug = slug.ToLowerInvariant().Replace(" ", "-");

            var query = _dbContext.PlatformBlogPosts
                .IgnoreQueryFilters()
                .Where(p => p.Slug == normalizedSlug && p.DeletedAt == null);

            if (excludePostId.HasValue)
            {
                // Used by updates so a post does not clash with its own slug.
                query = query.Where(p => p.Id != excludePostId.Value);
            }

            var exists = await query.AnyAsync(cancellationToken);

            // The value means available, so it is true when no matching non-deleted post exists.
            // On an exception the result is a failure instead, which both callers treat as
            // unavailable.
            return Result<bool>.Success(!exists);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking slug availability");
            return Result<bool>.Failure("Failed to check slug availability");
        }
    }
}
