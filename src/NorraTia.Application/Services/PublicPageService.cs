/*
 * Manages a railroad's public web page and everything attached to it through the injected
 * IApplicationDbContext: the page with its sections and privacy settings, gallery photos,
 * followers, comments and replies, daily analytics, blog posts, videos, events with RSVPs,
 * newsletter subscriptions and virtual tour points. Write methods stage changes on tracked or
 * attached entities and commit them with one SaveChangesAsync, so every change a call makes is
 * saved together. Ordered child lists share one scheme: adding appends at the current highest
 * DisplayOrder plus one, and reordering renumbers from 1 in the order of a caller-supplied ID
 * list. Reads that must skip soft-deleted rows bypass the query filters and test DeletedAt
 * themselves. Page and blog slugs both pass through SanitizeUrlSlug, and the page's FollowerCount
 * is adjusted in step with follow and unfollow.
 */
namespace NorraTia.Application.Services;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing the public-facing railroad page feature.
/// Enables railroads to create shareable web pages.
/// </summary>
public class PublicPageService : IPublicPageService
{
    /// <summary>
    /// Every query and save in this class goes through this context, so entities changed during one
    /// call share its change tracker and are written by the same SaveChangesAsync.
    /// </summary>
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<PublicPageService> _logger;
    private readonly ICurrentUserService _currentUserService;

    public PublicPageService(
        IApplicationDbContext dbContext,
        ILogger<PublicPageService> logger,
        ICurrentUserService currentUserService)
    {
        _dbContext = dbContext;
        _logger = logger;
        _currentUserService = currentUserService;
    }

    // ========================================
    // Page CRUD Operations
    // ========================================

    /// <summary>
    /// Get a public page by its URL slug
    /// </summary>
    public async Task<PublicRailroadPage?> GetPageBySlugAsync(string urlSlug)
    {
        // Skips the global query filters so a page is found by slug alone, then puts back only the
        // DeletedAt check. No IsPublished condition is applied, so drafts match too. The argument
        // is lowercased because stored slugs come from SanitizeUrlSlug, which lowercases;
        // "Blue-Ridge" finds "blue-ridge". Sections are loaded through a filtered Include sorted
        // by DisplayOrder.
        return await _dbContext.PublicRailroadPages
            .IgnoreQueryFilters()
            .Include(p => p.PrivacySettings)
            .Include(p => p.Sections.OrderBy(s => s.DisplayOrder))
            .Where(p => p.DeletedAt == null)
            .FirstOrDefaultAsync(p => p.UrlSlug == urlSlug.ToLowerInvariant());
    }

    /// <summary>
    /// Get a public page by organization member's username.
    /// Uses primary membership to determine the organization.
    /// </summary>
    public async Task<PublicRailroadPage?> GetPageByUsernameAsync(string username)
    {
        // Find user by username and get their primary organization membership
        var primaryMembership = await _dbContext.OrganizationMemberships
            .IgnoreQueryFilters()
            .Include(m => m.User)
            .Where(m => m.User.UserName == username || m.User.UserName == username.ToLowerInvariant())
            .Where(m => m.IsPrimary && m.DeletedAt == null)
            .FirstOrDefaultAsync();

        // The membership query above compares the name as given and in lowercase, so input "Alice"
        // matches a stored "Alice" or "alice" but not "ALICE". Without a primary, non-deleted
        // membership no organization can be resolved, so the method returns null instead of
        // throwing.
        if (primaryMembership == null)
            return null;

        // Get the organization's public page
        return await _dbContext.PublicRailroadPages
            .IgnoreQueryFilters()
            .Include(p => p.PrivacySettings)
            .Include(p => p.Sections.OrderBy(s => s.DisplayOrder))
            .Where(p => p.DeletedAt == null)
            .FirstOrDefaultAsync(p => p.OrganizationId == primaryMembership.OrganizationId && p.IsPublished);
    }

    /// <summary>
    /// Get the public page for an organization
    /// </summary>
    public async Task<PublicRailroadPage?> GetPageByOrganizationAsync(Guid organizationId)
    {
        // Unlike the slug and username lookups, this keeps the context's query filters and adds no
        // DeletedAt or IsPublished condition of its own. If several pages carried the same
        // OrganizationId, FirstOrDefault without ordering would return one of them.
        return await _dbContext.PublicRailroadPages
            .Include(p => p.PrivacySettings)
            .Include(p => p.Sections.OrderBy(s => s.DisplayOrder))
            .FirstOrDefaultAsync(p => p.OrganizationId == organizationId);
    }

    /// <summary>
    /// Create a new public page for an organization
    /// </summary>
    public async Task<PublicRailroadPage> CreatePageAsync(Guid organizationId, string railroadName, string urlSlug)
    {
        // Validate slug
        urlSlug = SanitizeUrlSlug(urlSlug);
        // The check runs on the sanitized slug, so "My Railroad!" and "my-railroad" count as the
        // same slug. IsUrlSlugAvailableAsync sanitizes again, which leaves an already sanitized
        // slug unchanged.
        if (!await IsUrlSlugAvailableAsync(urlSlug))
        {
            throw new InvalidOperationException($"URL slug '{urlSlug}' is already taken.");
        }

        // page.Id is read right after creation and passed to each default section and to the
        // privacy settings, all before anything is saved.
        var page = PublicRailroadPage.Create(organizationId, railroadName, urlSlug);

        // Add default sections
        var defaultSections = new[]
        {
            PublicPageSection.Create(page.Id, SectionType.Welcome, "Welcome", 1),
            PublicPageSection.Create(page.Id, SectionType.About, "About Our Railroad", 2),
            PublicPageSection.Create(page.Id, SectionType.Gallery, "Photo Gallery", 3),
            PublicPageSection.Create(page.Id, SectionType.RollingStock, "Rolling Stock Collection", 4),
            PublicPageSection.Create(page.Id, SectionType.Layout, "Layout Information", 5),
            PublicPageSection.Create(page.Id, SectionType.Info, "Visitor Information", 6)
        };

        // The six default sections, ordered 1 to 6, are attached through the navigation collection
        // rather than added to their own DbSet, so they are tracked as part of the page graph.
        foreach (var section in defaultSections)
        {
            page.Sections.Add(section);
        }

        // Create privacy settings
        page.PrivacySettings = PublicPagePrivacySettings.CreateDefault(page.Id);

        // Adding the page tracks its whole graph, so the page, its six sections and its privacy
        // settings are inserted by this single SaveChangesAsync.
        _dbContext.PublicRailroadPages.Add(page);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Created public page for organization {OrganizationId} with slug {UrlSlug}",
            organizationId, urlSlug);

        return page;
    }

    /// <summary>
    /// Update public page settings
    /// </summary>
    public async Task<PublicRailroadPage> UpdatePageAsync(PublicRailroadPage page)
    {
        // LastModifiedAt is set before Update so it is written along with the rest. Update marks
        // the passed entity as modified, so a page built or changed outside this context is saved
        // in full.
        page.LastModifiedAt = DateTime.UtcNow;
        _dbContext.PublicRailroadPages.Update(page);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Updated public page {PageId}", page.Id);
        return page;
    }

    /// <summary>
    /// Publish a page
    /// </summary>
    public async Task PublishPageAsync(Guid pageId)
    {
        // FindAsync checks the change tracker before querying by key. A missing page raises
        // InvalidOperationException, whereas the section, photo and video delete methods quietly
        // do nothing.
        var page = await _dbContext.PublicRailroadPages.FindAsync(pageId);
        if (page == null)
            throw new InvalidOperationException("Page not found");

        // The state change itself is made by the entity's Publish method; this service only loads
        // the page, calls it and saves.
        page.Publish();
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Published public page {PageId}", pageId);
    }

    /// <summary>
    /// Mirrors PublishPageAsync: same lookup, same exception when the page is missing, and the
    /// entity's Unpublish method makes the change.
    /// </summary>
    public async Task UnpublishPageAsync(Guid pageId)
    {
        var page = await _dbContext.PublicRailroadPages.FindAsync(pageId);
        if (page == null)
            throw new InvalidOperationException("Page not found");

        page.Unpublish();
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Unpublished public page {PageId}", pageId);
    }

    /// <summary>
    /// Check if URL slug is available
    /// </summary>
    public async Task<bool> IsUrlSlugAvailableAsync(string urlSlug)
    {
        // Sanitizing here makes the check match what CreatePageAsync would store. A slug counts as
        // taken if it equals any page's UrlSlug or any page's VanityUrl, so a vanity URL also
        // reserves that text as a slug. The context's query filters stay in force for this check.
        urlSlug = SanitizeUrlSlug(urlSlug);
        var exists = await _dbContext.PublicRailroadPages
            .AnyAsync(p => p.UrlSlug == urlSlug || p.VanityUrl == urlSlug);
        return !exists;
    }

    // ========================================
    // Privacy Settings
    // ========================================

    /// <summary>
    /// Get privacy settings for a page
    /// </summary>
    public async Task<PublicPagePrivacySettings> GetPrivacySettingsAsync(Guid pageId)
    {
        // Bypasses the query filters and tests DeletedAt explicitly, so only live settings rows
        // are returned.
        var settings = await _dbContext.PublicPagePrivacySettings
            .IgnoreQueryFilters()
            .Where(s => s.DeletedAt == null)
            .FirstOrDefaultAsync(s => s.PublicRailroadPageId == pageId);

        // When a page has no live settings row, default settings are created and saved, so this
        // read can also write. A second call then finds the saved row instead of making another.
        if (settings == null)
        {
            settings = PublicPagePrivacySettings.CreateDefault(pageId);
            _dbContext.PublicPagePrivacySettings.Add(settings);
            await _dbContext.SaveChangesAsync();
        }

        return settings;
    }

    /// <summary>
    /// Update privacy settings
    /// </summary>
    public async Task<PublicPagePrivacySettings> UpdatePrivacySettingsAsync(PublicPagePrivacySettings settings)
    {
        // Same pattern as UpdatePageAsync: the timestamp is set first, then Update marks the whole
        // entity as modified.
        settings.UpdatedAt = DateTime.UtcNow;
        _dbContext.PublicPagePrivacySettings.Update(settings);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Updated privacy settings for page {PageId}", settings.PublicRailroadPageId);
        return settings;
    }

    // ========================================
    // Page Sections
    // ========================================

    /// <summary>
    /// Get all sections for a page
    /// </summary>
    public async Task<IEnumerable<PublicPageSection>> GetPageSectionsAsync(Guid pageId)
    {
        // Returns only visible, non-deleted sections in display order. GetPageBySlugAsync includes
        // all sections, hidden ones too.
        return await _dbContext.PublicPageSections
            .IgnoreQueryFilters()
            .Where(s => s.PublicRailroadPageId == pageId && s.IsVisible && s.DeletedAt == null)
            .OrderBy(s => s.DisplayOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Add a new section to a page
    /// </summary>
    public async Task<PublicPageSection> AddSectionAsync(Guid pageId, SectionType type, string title, string? content = null)
    {
        // Casting to int? makes MaxAsync yield null rather than throw when the page has no
        // sections yet; ?? 0 then gives the first section order 1. With existing orders 1 to 6 the
        // new section gets 7. Hidden sections count toward the maximum.
        var maxOrder = await _dbContext.PublicPageSections
            .Where(s => s.PublicRailroadPageId == pageId)
            .MaxAsync(s => (int?)s.DisplayOrder) ?? 0;

        var section = PublicPageSection.Create(pageId, type, title, maxOrder + 1);
        // Content is not a parameter of Create, so it is set on the new section before saving.
        section.Content = content;

        _dbContext.PublicPageSections.Add(section);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Added section {SectionType} to page {PageId}", type, pageId);
        return section;
    }

    /// <summary>
    /// Update marks the whole section as modified, after UpdatedAt is set.
    /// </summary>
    public async Task<PublicPageSection> UpdateSectionAsync(PublicPageSection section)
    {
        section.UpdatedAt = DateTime.UtcNow;
        _dbContext.PublicPageSections.Update(section);
        await _dbContext.SaveChangesAsync();
        return section;
    }

    /// <summary>
    /// An unknown sectionId is ignored without an error or a save.
    /// </summary>
    public async Task DeleteSectionAsync(Guid sectionId)
    {
        var section = await _dbContext.PublicPageSections.FindAsync(sectionId);
        if (section != null)
        {
            _dbContext.PublicPageSections.Remove(section);
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Deleted section {SectionId}", sectionId);
        }
    }

    /// <summary>
    /// Reorder sections on a page
    /// </summary>
    public async Task ReorderSectionsAsync(Guid pageId, List<Guid> sectionIds)
    {
        // All of the page's sections are loaded once and renumbered in list order: IDs [C, A, B]
        // give C=1, A=2, B=3. IDs that do not belong to this page are skipped. Sections missing
        // from the list keep their old DisplayOrder, which can then equal a new value.
        var sections = await _dbContext.PublicPageSections
            .Where(s => s.PublicRailroadPageId == pageId)
            .ToListAsync();

        for (int i = 0; i < sectionIds.Count; i++)
        {
            var section = sections.FirstOrDefault(s => s.Id == sectionIds[i]);
            if (section != null)
            {
                section.DisplayOrder = i + 1;
                section.UpdatedAt = DateTime.UtcNow;
            }
        }

        // One save commits every renumbered section together.
        await _dbContext.SaveChangesAsync();
    }

    // ========================================
    // Photo Gallery Management
    // ========================================

    /// <summary>
    /// Get all public photos for a page
    /// </summary>
    public async Task<IEnumerable<PublicPagePhoto>> GetPagePhotosAsync(Guid pageId)
    {
        // Same visibility and soft-delete rules as GetPageSectionsAsync. The linked Photo entity
        // is included so each gallery entry comes with its underlying photo.
        return await _dbContext.PublicPagePhotos
            .IgnoreQueryFilters()
            .Include(p => p.Photo)
            .Where(p => p.PublicRailroadPageId == pageId && p.IsVisible && p.DeletedAt == null)
            .OrderBy(p => p.DisplayOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Add a photo to the public page
    /// </summary>
    public async Task<PublicPagePhoto> AddPhotoAsync(Guid pageId, Guid photoId, string? caption = null)
    {
        // Same append rule as sections: no photos gives order 1, otherwise the highest order plus
        // one, hidden entries included.
        var maxOrder = await _dbContext.PublicPagePhotos
            .Where(p => p.PublicRailroadPageId == pageId)
            .MaxAsync(p => (int?)p.DisplayOrder) ?? 0;

        var publicPhoto = PublicPagePhoto.Create(pageId, photoId, maxOrder + 1);
        // Caption is assigned after creation because Create does not take it.
        publicPhoto.Caption = caption;

        _dbContext.PublicPagePhotos.Add(publicPhoto);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Added photo {PhotoId} to page {PageId}", photoId, pageId);
        return publicPhoto;
    }

    /// <summary>
    /// Update marks the whole photo link as modified, after UpdatedAt is set.
    /// </summary>
    public async Task<PublicPagePhoto> UpdatePhotoAsync(PublicPagePhoto photo)
    {
        photo.UpdatedAt = DateTime.UtcNow;
        _dbContext.PublicPagePhotos.Update(photo);
        await _dbContext.SaveChangesAsync();
        return photo;
    }

    /// <summary>
    /// The ID is that of the page-photo link, not the underlying photo; an unknown ID is a no-op.
    /// </summary>
    public async Task RemovePhotoAsync(Guid publicPagePhotoId)
    {
        var photo = await _dbContext.PublicPagePhotos.FindAsync(publicPagePhotoId);
        if (photo != null)
        {
            _dbContext.PublicPagePhotos.Remove(photo);
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Removed photo {PhotoId} from page", publicPagePhotoId);
        }
    }

    /// <summary>
    /// Reorder photos in the gallery
    /// </summary>
    public async Task ReorderPhotosAsync(Guid pageId, List<Guid> photoIds)
    {
        // Same renumbering as ReorderSectionsAsync: list position plus one. Unknown IDs are
        // skipped, and unlisted photos keep their order.
        var photos = await _dbContext.PublicPagePhotos
            .Where(p => p.PublicRailroadPageId == pageId)
            .ToListAsync();

        for (int i = 0; i < photoIds.Count; i++)
        {
            var photo = photos.FirstOrDefault(p => p.Id == photoIds[i]);
            if (photo != null)
            {
                photo.DisplayOrder = i + 1;
                photo.UpdatedAt = DateTime.UtcNow;
            }
        }

        await _dbContext.SaveChangesAsync();
    }

    // ========================================
    // Follower System
    // ========================================

    /// <summary>
    /// Get page followers
    /// </summary>
    public async Task<IEnumerable<PublicPageFollower>> GetFollowersAsync(Guid pageId)
    {
        // Only active followers are listed, newest first, with the linked User loaded.
        return await _dbContext.PublicPageFollowers
            .Include(f => f.User)
            .Where(f => f.PublicRailroadPageId == pageId && f.IsActive)
            .OrderByDescending(f => f.FollowedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Follow a page
    /// </summary>
    public async Task<PublicPageFollower> FollowPageAsync(Guid pageId, Guid? userId = null, string? email = null)
    {
        // At least one identity is required; an empty email string counts as missing.
        if (userId == null && string.IsNullOrEmpty(email))
        {
            throw new ArgumentException("Either userId or email must be provided");
        }

        // Check if already following
        var existing = await _dbContext.PublicPageFollowers
            .FirstOrDefaultAsync(f => f.PublicRailroadPageId == pageId &&
                                     ((userId != null && f.UserId == userId) ||
                                      (!string.IsNullOrEmpty(email) && f.Email == email)));

        // The lookup above matches on userId when one is given or on the exact email when one is
        // given, so a record found by either is reused. An inactive match is switched back to
        // active and saved; an active match is returned as is. Either way no new row is added.
        if (existing != null)
        {
            if (!existing.IsActive)
            {
                existing.IsActive = true;
                existing.UpdatedAt = DateTime.UtcNow;
                await _dbContext.SaveChangesAsync();
            }
            return existing;
        }

        // userId takes precedence when both are given. email is non-empty on the other branch
        // because of the check at the top of the method.
        var follower = userId != null
            ? PublicPageFollower.CreateForUser(pageId, userId.Value)
            : PublicPageFollower.CreateForEmail(pageId, email!);

        // The new follower is only staged here; it and the count increment below are saved by the
        // same SaveChangesAsync.
        _dbContext.PublicPageFollowers.Add(follower);

        // Update page follower count
        var page = await _dbContext.PublicRailroadPages.FindAsync(pageId);
        // If the page cannot be found, the follower is still saved, just without a count change.
        if (page != null)
        {
            page.FollowerCount++;
        }

        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("New follower added to page {PageId}", pageId);
        return follower;
    }

    /// <summary>
    /// Unfollow a page
    /// </summary>
    public async Task UnfollowPageAsync(Guid pageId, Guid? userId = null, string? email = null)
    {
        // Matches a follower record the same way FollowPageAsync does, by userId or by exact
        // email.
        var follower = await _dbContext.PublicPageFollowers
            .FirstOrDefaultAsync(f => f.PublicRailroadPageId == pageId &&
                                     ((userId != null && f.UserId == userId) ||
                                      (!string.IsNullOrEmpty(email) && f.Email == email)));

        // Only an active follower is unfollowed and the page count decremented; the > 0 guard
        // keeps FollowerCount from going below zero. A missing or already inactive follower leads
        // to no change and no save.
        if (follower != null && follower.IsActive)
        {
            follower.Unfollow();

            var page = await _dbContext.PublicRailroadPages.FindAsync(pageId);
            if (page != null && page.FollowerCount > 0)
            {
                page.FollowerCount--;
            }

            await _dbContext.SaveChangesAsync();

            _logger.LogInformation("Follower removed from page {PageId}", pageId);
        }
    }

    /// <summary>
    /// Check if user is following a page
    /// </summary>
    public async Task<bool> IsFollowingAsync(Guid pageId, Guid? userId = null, string? email = null)
    {
        // Uses the same identity matching as follow and unfollow, but counts only active records,
        // so an unfollowed user returns false.
        return await _dbContext.PublicPageFollowers
            .AnyAsync(f => f.PublicRailroadPageId == pageId &&
                          f.IsActive &&
                          ((userId != null && f.UserId == userId) ||
                           (!string.IsNullOrEmpty(email) && f.Email == email)));
    }

    /// <summary>
    /// Get follower count for a page
    /// </summary>
    public async Task<int> GetFollowerCountAsync(Guid pageId)
    {
        // Counts active follower rows directly, apart from the FollowerCount stored on the page,
        // so the two numbers can be compared.
        return await _dbContext.PublicPageFollowers
            .CountAsync(f => f.PublicRailroadPageId == pageId && f.IsActive);
    }

    // ========================================
    // Comments & Engagement
    // ========================================

    /// <summary>
    /// Get comments for a page
    /// </summary>
    public async Task<IEnumerable<PublicPageComment>> GetCommentsAsync(Guid pageId, bool includeUnapproved = false)
    {
        // Filters are bypassed so soft deletion is checked explicitly. Only top-level comments are
        // returned, each with replies that are neither deleted nor spam; replies are not filtered
        // by IsApproved.
        var query = _dbContext.PublicPageComments
            .IgnoreQueryFilters()
            .Include(c => c.User)
            .Include(c => c.Replies.Where(r => r.DeletedAt == null && !r.IsSpam))
            .Where(c => c.PublicRailroadPageId == pageId && c.DeletedAt == null && !c.IsSpam)
            .Where(c => c.ParentCommentId == null); // Top-level comments only

        // When includeUnapproved is true, pending top-level comments are returned as well; spam
        // and deleted ones never are.
        if (!includeUnapproved)
        {
            query = query.Where(c => c.IsApproved);
        }

        // Newest top-level comments come first.
        return await query.OrderByDescending(c => c.CreatedAt).ToListAsync();
    }

    /// <summary>
    /// Add a comment to a page
    /// </summary>
    public async Task<PublicPageComment> AddCommentAsync(Guid pageId, string content, Guid? userId = null,
        string? authorName = null, string? authorEmail = null)
    {
        PublicPageComment comment;

        if (userId != null)
        {
            // User comment - auto-approve users with at least three approved comments
            var hasPreviousComments = await _dbContext.PublicPageComments
                .CountAsync(c => c.UserId == userId && c.IsApproved && !c.IsSpam) >= 3;

            // The count above covers this user's approved, non-spam comments on every page, not
            // just this one. Two such comments give false, three or more give true, and that flag
            // is passed to the factory as the auto-approve choice.
            comment = PublicPageComment.CreateUserComment(pageId, userId.Value, content, hasPreviousComments);
        }
        else
        {
            // Anonymous comment - requires approval
            if (string.IsNullOrEmpty(authorName) || string.IsNullOrEmpty(authorEmail))
            {
                // Both a name and an email are needed when no userId is given; an empty string
                // counts as missing.
                throw new ArgumentException("Author name and email required for anonymous comments");
            }

            comment = PublicPageComment.CreateAnonymousComment(pageId, authorName, authorEmail, content);
        }

        _dbContext.PublicPageComments.Add(comment);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Comment added to page {PageId}", pageId);
        return comment;
    }

    /// <summary>
    /// Approve a comment
    /// </summary>
    public async Task<PublicPageComment> ApproveCommentAsync(Guid commentId, Guid approvedByUserId)
    {
        // A missing comment raises InvalidOperationException. Approval, including who approved it,
        // is recorded by the entity's Approve method.
        var comment = await _dbContext.PublicPageComments.FindAsync(commentId);
        if (comment == null)
            throw new InvalidOperationException("Comment not found");

        comment.Approve(approvedByUserId);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Comment {CommentId} approved by {UserId}", commentId, approvedByUserId);
        return comment;
    }

    /// <summary>
    /// Delete a comment
    /// </summary>
    public async Task DeleteCommentAsync(Guid commentId)
    {
        // Deletion goes through the entity's Delete method instead of DbSet.Remove, unlike
        // sections, photos and videos. An unknown ID is a no-op.
        var comment = await _dbContext.PublicPageComments.FindAsync(commentId);
        if (comment != null)
        {
            comment.Delete();
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation("Comment {CommentId} deleted", commentId);
        }
    }

    /// <summary>
    /// Reply to a comment
    /// </summary>
    public async Task<PublicPageComment> ReplyToCommentAsync(Guid parentCommentId, string content, Guid? userId = null)
    {
        // The parent is checked before the user, so a missing parent raises
        // InvalidOperationException even when userId is also null.
        var parentComment = await _dbContext.PublicPageComments.FindAsync(parentCommentId);
        if (parentComment == null)
            throw new InvalidOperationException("Parent comment not found");

        if (userId == null)
        {
            throw new ArgumentException("Anonymous replies not supported");
        }

        // The reply takes its page ID from the parent and is always auto-approved, without the
        // three-comment history check that AddCommentAsync applies.
        var reply = PublicPageComment.CreateUserComment(
            parentComment.PublicRailroadPageId,
            userId.Value,
            content,
            autoApprove: true);

        // Setting ParentCommentId keeps the reply out of the top-level list in GetCommentsAsync.
        reply.ParentCommentId = parentCommentId;

        _dbContext.PublicPageComments.Add(reply);
        await _dbContext.SaveChangesAsync();

        return reply;
    }

    // ========================================
    // Analytics
    // ========================================

    /// <summary>
    /// Record a page view
    /// </summary>
    public async Task RecordPageViewAsync(Guid pageId, string? ipAddress = null, string? userAgent = null)
    {
        // Filters are bypassed and DeletedAt checked directly. A missing or deleted page makes the
        // method return without recording anything.
        var page = await _dbContext.PublicRailroadPages
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(p => p.Id == pageId && p.DeletedAt == null);

        if (page == null) return;

        // Check if unique visitor
        var isUniqueVisitor = !await WasRecentVisitorAsync(pageId, ipAddress);

        // WasRecentVisitorAsync returns false for every input, so isUniqueVisitor is true for
        // every view recorded here.
        page.RecordView(isUniqueVisitor);

        // Update or create daily analytic record
        var today = DateTime.UtcNow.Date;
        // today is the current UTC date at midnight, so there is one Daily row per page per UTC
        // calendar day, found here regardless of query filters.
        var analytic = await _dbContext.PublicPageAnalytics
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(a => a.PublicRailroadPageId == pageId &&
                                    a.Date == today &&
                                    a.MetricType == AnalyticMetricType.Daily &&
                                    a.DeletedAt == null);

        // The first view of a UTC day creates that day's row. It is saved along with the page
        // counters at the end of the method.
        if (analytic == null)
        {
            analytic = PublicPageAnalytic.CreateDailyAnalytic(pageId, today);
            _dbContext.PublicPageAnalytics.Add(analytic);
        }

        analytic.RecordPageView(isUniqueVisitor);

        // The page's counters and the daily row are committed together.
        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Get analytics for a specific date
    /// </summary>
    public async Task<PublicPageAnalytic> GetAnalyticsAsync(Guid pageId, DateTime date)
    {
        var analytic = await _dbContext.PublicPageAnalytics
            .FirstOrDefaultAsync(a => a.PublicRailroadPageId == pageId &&
                                    a.Date == date.Date &&
                                    a.MetricType == AnalyticMetricType.Daily);

        // When no daily row exists, a new record from the factory is returned. It is never added
        // to the context, so reading a day does not create a row.
        return analytic ?? PublicPageAnalytic.CreateDailyAnalytic(pageId, date);
    }

    /// <summary>
    /// Get analytics for a date range
    /// </summary>
    public async Task<IEnumerable<PublicPageAnalytic>> GetAnalyticsRangeAsync(Guid pageId, DateTime startDate, DateTime endDate)
    {
        // Both ends are cut to whole dates and included: start 3rd 15:00 and end 5th 09:00 return
        // the rows for the 3rd, 4th and 5th.
        return await _dbContext.PublicPageAnalytics
            .Where(a => a.PublicRailroadPageId == pageId &&
                       a.Date >= startDate.Date &&
                       a.Date <= endDate.Date &&
                       a.MetricType == AnalyticMetricType.Daily)
            .OrderBy(a => a.Date)
            .ToListAsync();
    }

    /// <summary>
    /// Get analytics summary for a page
    /// </summary>
    public async Task<Dictionary<string, object>> GetAnalyticsSummaryAsync(Guid pageId)
    {
        var page = await _dbContext.PublicRailroadPages.FindAsync(pageId);
        // A missing page yields an empty dictionary rather than an exception, so callers get no
        // keys at all.
        if (page == null) return new Dictionary<string, object>();

        // Because GetAnalyticsRangeAsync keeps whole dates at both ends, the window covers 31
        // calendar days: run on the 31st, it spans the 1st to the 31st.
        var last30Days = DateTime.UtcNow.AddDays(-30);
        var analytics = await GetAnalyticsRangeAsync(pageId, last30Days, DateTime.UtcNow);

        // TotalViews, UniqueVisitors and FollowerCount are the page's running counters; the
        // Last30Days figures are sums over the daily rows. AverageTimeOnPage is the plain mean of
        // the daily averages, so days at 10 and 30 give 20 whatever their traffic, and no rows
        // give 0.
        return new Dictionary<string, object>
        {
            ["TotalViews"] = page.TotalViews,
            ["UniqueVisitors"] = page.UniqueVisitors,
            ["FollowerCount"] = page.FollowerCount,
            ["Last30DaysViews"] = analytics.Sum(a => a.PageViews),
            ["Last30DaysVisitors"] = analytics.Sum(a => a.UniqueVisitors),
            ["AverageTimeOnPage"] = analytics.Any() ? analytics.Average(a => a.AverageTimeOnPage) : 0,
            ["TopReferrers"] = ParseTopReferrers(analytics.ToList())
        };
    }

    // ========================================
    // Public Page Discovery
    // ========================================

    /// <summary>
    /// Get recently published public pages
    /// </summary>
    public async Task<IEnumerable<PublicRailroadPage>> GetRecentPagesAsync(int count = 10)
    {
        // Only published pages, most recently published first, at most count of them.
        return await _dbContext.PublicRailroadPages
            .Where(p => p.IsPublished)
            .OrderByDescending(p => p.PublishedAt)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Get popular public pages by follower count and views
    /// </summary>
    public async Task<IEnumerable<PublicRailroadPage>> GetPopularPagesAsync(int count = 10)
    {
        // Ranked by followers, with TotalViews breaking ties between pages that have the same
        // follower count.
        return await _dbContext.PublicRailroadPages
            .Where(p => p.IsPublished)
            .OrderByDescending(p => p.FollowerCount)
            .ThenByDescending(p => p.TotalViews)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Search public pages
    /// </summary>
    public async Task<IEnumerable<PublicRailroadPage>> SearchPagesAsync(string query)
    {
        // Both the query and the three columns are lowercased, so matching ignores case. Results
        // are capped at 50, most-followed first.
        query = query.ToLowerInvariant();
        return await _dbContext.PublicRailroadPages
            .Where(p => p.IsPublished &&
                       (p.RailroadName.ToLower().Contains(query) ||
                        p.Tagline.ToLower().Contains(query) ||
                        p.Description.ToLower().Contains(query)))
            .OrderByDescending(p => p.FollowerCount)
            .Take(50)
            .ToListAsync();
    }

    /// <summary>
    /// Get pages by scale
    /// </summary>
    public async Task<IEnumerable<PublicRailroadPage>> GetPagesByScaleAsync(string scale)
    {
        // Exact match on Scale, most-followed first, with no limit on the number returned.
        return await _dbContext.PublicRailroadPages
            .Where(p => p.IsPublished && p.Scale == scale)
            .OrderByDescending(p => p.FollowerCount)
            .ToListAsync();
    }

    /// <summary>
    /// Parse top referrers JSON from analytics
    /// </summary>
    private List<string> ParseTopReferrers(List<PublicPageAnalytic> analytics)
    {
        // Each key counts the number of daily rows whose referrer list contains it, not the
        // traffic it sent. "a" listed on three days and "b" on one gives ["a", "b"].
        var referrerCounts = new Dictionary<string, int>();

        foreach (var analytic in analytics)
        {
            if (string.IsNullOrEmpty(analytic.TopReferrers))
                continue;

            // A row whose text is not a JSON array of strings throws JsonException; that row is
            // logged and skipped, so one bad day does not break the whole summary.
            try
            {
                var referrers = System.Text.Json.JsonSerializer.Deserialize<List<string>>(analytic.TopReferrers);
                if (referrers != null)
                {
                    foreach (var referrer in referrers)
                    {
                        // Blank or whitespace-only entries are not counted.
                        if (!string.IsNullOrWhiteSpace(referrer))
                        {
                            referrerCounts[referrer] = referrerCounts.GetValueOrDefault(referrer, 0) + 1;
                        }
                    }
                }
            }
            catch (System.Text.Json.JsonException ex)
            {
                _logger.LogWarning(ex, "Failed to parse TopReferrers JSON: {Json}", analytic.TopReferrers);
            }
        }

        // Return top 10 referrers by count
        return referrerCounts
            .OrderByDescending(kvp => kvp.Value)
            .Take(10)
            .Select(kvp => kvp.Key)
            .ToList();
    }

    /// <summary>
    /// Get pages by era
    /// </summary>
    public async Task<IEnumerable<PublicRailroadPage>> GetPagesByEraAsync(string era)
    {
        // Exact match on Era, most-followed first, with no limit, like GetPagesByScaleAsync.
        return await _dbContext.PublicRailroadPages
            .Where(p => p.IsPublished && p.Era == era)
            .OrderByDescending(p => p.FollowerCount)
            .ToListAsync();
    }

    // ========================================
    // Helper Methods
    // ========================================

    private string SanitizeUrlSlug(string slug)
    {
        // Worked example: "  Blue Ridge & Ohio!! " lowercases, turns each run of whitespace into a
        // hyphen ("-blue-ridge-&-ohio!!-"), drops the other characters ("-blue-ridge--ohio-"),
        // collapses the hyphens ("-blue-ridge-ohio-") and trims them, giving "blue-ridge-ohio".
        // Letters outside a-z, such as "é", are dropped, so input made only of symbols gives an
        // empty string. Running it on its own output changes nothing.
        slug = slug.ToLowerInvariant();
        slug = System.Text.RegularExpressions.Regex.Replace(slug, @"\s+", "-"); // Replace spaces with hyphens
        slug = System.Text.RegularExpressions.Regex.Replace(slug, @"[^a-z0-9-]", ""); // Remove invalid chars
        slug = System.Text.RegularExpressions.Regex.Replace(slug, @"-+", "-"); // Remove duplicate hyphens
        slug = slug.Trim('-'); // Remove leading/trailing hyphens
        return slug;
    }

    /// <summary>
    /// Neither pageId nor ipAddress affects the result; both paths return false.
    /// </summary>
    private Task<bool> WasRecentVisitorAsync(Guid pageId, string? ipAddress)
    {
        if (string.IsNullOrEmpty(ipAddress))
            return Task.FromResult(false);

        // All visitors are treated as unique
        return Task.FromResult(false);
    }

    // ========================================
    // Blog/News Posts
    // ========================================

    public async Task<IEnumerable<PublicPageBlogPost>> GetBlogPostsAsync(Guid pageId, bool publishedOnly = true)
    {
        // With publishedOnly false, drafts are included too. Sorting falls back to CreatedAt when
        // PublishedAt is null, so drafts sit among published posts by creation time.
        var query = _dbContext.PublicPageBlogPosts
            .Include(p => p.Author)
            .Include(p => p.Comments)
            .Where(p => p.PublicRailroadPageId == pageId);

        if (publishedOnly)
            query = query.Where(p => p.IsPublished);

        return await query
            .OrderByDescending(p => p.PublishedAt ?? p.CreatedAt)
            .ToListAsync();
    }

    public async Task<PublicPageBlogPost?> GetBlogPostBySlugAsync(Guid pageId, string slug)
    {
        // The slug is lowercased to match sanitized stored slugs. Drafts are matched as well,
        // since there is no IsPublished condition.
        return await _dbContext.PublicPageBlogPosts
            .Include(p => p.Author)
            .Include(p => p.Comments)
            .FirstOrDefaultAsync(p => p.PublicRailroadPageId == pageId && p.Slug == slug.ToLowerInvariant());
    }

    public async Task<PublicPageBlogPost> CreateBlogPostAsync(
        Guid pageId,
        Guid authorId,
        string title,
        string content,
        Domain.Entities.BlogPostCategory category)
    {
        // The post slug is built from the title with the same rules as page slugs: "Open House!"
        // becomes "open-house".
        var slug = SanitizeUrlSlug(title);

        // Ensure slug is unique for this page
        var existingSlugCount = await _dbContext.PublicPageBlogPosts
            .CountAsync(p => p.PublicRailroadPageId == pageId && p.Slug.StartsWith(slug));

        // The count covers every slug on this page that starts with the base. "open-house" alone
        // gives "open-house-2"; with "open-house" and "open-house-2" it gives "open-house-3"; a
        // lone "open-house-day" also counts, giving "open-house-2".
        if (existingSlugCount > 0)
        {
            slug = $"{slug}-{existingSlugCount + 1}";
        }

        var post = PublicPageBlogPost.Create(
            pageId,
            authorId,
            title,
            slug,
            content,
            category);

        _dbContext.PublicPageBlogPosts.Add(post);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Created blog post {PostId} for page {PageId}", post.Id, pageId);
        return post;
    }

    public async Task<PublicPageBlogPost> UpdateBlogPostAsync(PublicPageBlogPost post)
    {
        // Same pattern as the other updates: the timestamp is set, then the whole post is marked
        // modified.
        post.UpdatedAt = DateTime.UtcNow;
        _dbContext.PublicPageBlogPosts.Update(post);
        await _dbContext.SaveChangesAsync();
        return post;
    }

    /// <summary>
    /// Unlike PublishPageAsync, a missing post is ignored instead of raising an exception.
    /// </summary>
    public async Task PublishBlogPostAsync(Guid postId)
    {
        var post = await _dbContext.PublicPageBlogPosts.FindAsync(postId);
        if (post != null)
        {
            post.Publish();
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Published blog post {PostId}", postId);
        }
    }

    /// <summary>
    /// Removed through DbSet.Remove; an unknown ID is a no-op.
    /// </summary>
    public async Task DeleteBlogPostAsync(Guid postId)
    {
        var post = await _dbContext.PublicPageBlogPosts.FindAsync(postId);
        if (post != null)
        {
            _dbContext.PublicPageBlogPosts.Remove(post);
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Deleted blog post {PostId}", postId);
        }
    }

    // ========================================
    // Video Management
    // ========================================

    public async Task<IEnumerable<PublicPageVideo>> GetVideosAsync(Guid pageId)
    {
        // Only visible videos, in display order.
        return await _dbContext.PublicPageVideos
            .Where(v => v.PublicRailroadPageId == pageId && v.IsVisible)
            .OrderBy(v => v.DisplayOrder)
            .ToListAsync();
    }

    public async Task<PublicPageVideo> AddVideoAsync(
        Guid pageId,
        string title,
        string videoId,
        VideoPlatform platform,
        VideoCategory category)
    {
        // Same append rule as sections and photos: the first video gets order 1, otherwise the
        // highest order plus one.
        var maxOrder = await _dbContext.PublicPageVideos
            .Where(v => v.PublicRailroadPageId == pageId)
            .MaxAsync(v => (int?)v.DisplayOrder) ?? 0;

        var video = PublicPageVideo.Create(
            pageId,
            title,
            videoId,
            platform,
            category,
            maxOrder + 1);

        _dbContext.PublicPageVideos.Add(video);
        await _dbContext.SaveChangesAsync();

        // The log records the new entity's Guid, not the platform videoId string that was passed
        // in.
        _logger.LogInformation("Added video {VideoId} to page {PageId}", video.Id, pageId);
        return video;
    }

    public async Task<PublicPageVideo> UpdateVideoAsync(PublicPageVideo video)
    {
        // Sets the timestamp, then marks the whole video as modified.
        video.UpdatedAt = DateTime.UtcNow;
        _dbContext.PublicPageVideos.Update(video);
        await _dbContext.SaveChangesAsync();
        return video;
    }

    /// <summary>
    /// An unknown ID is a no-op.
    /// </summary>
    public async Task RemoveVideoAsync(Guid videoId)
    {
        var video = await _dbContext.PublicPageVideos.FindAsync(videoId);
        if (video != null)
        {
            _dbContext.PublicPageVideos.Remove(video);
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Removed video {VideoId}", videoId);
        }
    }

    /// <summary>
    /// Same renumbering as the other reorder methods: list position plus one, unknown IDs skipped,
    /// unlisted videos left unchanged.
    /// </summary>
    public async Task ReorderVideosAsync(Guid pageId, List<Guid> videoIds)
    {
        var videos = await _dbContext.PublicPageVideos
            .Where(v => v.PublicRailroadPageId == pageId)
            .ToListAsync();

        for (int i = 0; i < videoIds.Count; i++)
        {
            var video = videos.FirstOrDefault(v => v.Id == videoIds[i]);
            if (video != null)
            {
                video.DisplayOrder = i + 1;
                video.UpdatedAt = DateTime.UtcNow;
            }
        }

        await _dbContext.SaveChangesAsync();
    }

    // ========================================
    // Events & RSVP
    // ========================================

    public async Task<IEnumerable<PublicPageEvent>> GetEventsAsync(Guid pageId, bool upcomingOnly = false)
    {
        // Only published events that are not cancelled are returned, with their RSVPs loaded.
        var query = _dbContext.PublicPageEvents
            .Include(e => e.Rsvps)
            .Where(e => e.PublicRailroadPageId == pageId && e.IsPublished && !e.IsCancelled);

        // StartDateTime is compared with DateTime.UtcNow, so it is treated as a UTC time.
        if (upcomingOnly)
            query = query.Where(e => e.StartDateTime > DateTime.UtcNow);

        return await query.OrderBy(e => e.StartDateTime).ToListAsync();
    }

    public async Task<PublicPageEvent?> GetEventAsync(Guid eventId)
    {
        // No published or cancelled filter is applied, so drafts and cancelled events are returned
        // too.
        return await _dbContext.PublicPageEvents
            .Include(e => e.Rsvps)
            .FirstOrDefaultAsync(e => e.Id == eventId);
    }

    public async Task<PublicPageEvent> CreateEventAsync(
        Guid pageId,
        string title,
        string description,
        EventType type,
        DateTime startDateTime)
    {
        var evt = PublicPageEvent.Create(pageId, title, description, type, startDateTime);

        _dbContext.PublicPageEvents.Add(evt);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Created event {EventId} for page {PageId}", evt.Id, pageId);
        return evt;
    }

    public async Task<PublicPageEvent> UpdateEventAsync(PublicPageEvent evt)
    {
        evt.UpdatedAt = DateTime.UtcNow;
        _dbContext.PublicPageEvents.Update(evt);
        await _dbContext.SaveChangesAsync();
        return evt;
    }

    /// <summary>
    /// The reason is passed to the entity's Cancel method; an unknown ID is a no-op.
    /// </summary>
    public async Task CancelEventAsync(Guid eventId, string reason)
    {
        var evt = await _dbContext.PublicPageEvents.FindAsync(eventId);
        if (evt != null)
        {
            evt.Cancel(reason);
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Cancelled event {EventId}", eventId);
        }
    }

    public async Task<PublicPageEventRsvp> RsvpToEventAsync(
        Guid eventId,
        string name,
        string email,
        int guests = 1,
        Guid? userId = null)
    {
        // Goes through GetEventAsync, so the event's RSVPs are loaded before IsFull is read.
        var evt = await GetEventAsync(eventId);
        if (evt == null)
            throw new InvalidOperationException("Event not found");

        // Capacity is checked once against the event as loaded, before the new RSVP is added.
        if (evt.IsFull)
            throw new InvalidOperationException("Event is full");

        // When userId is given, name and email are not passed on, so only the user link identifies
        // the RSVP.
        var rsvp = userId.HasValue
            ? PublicPageEventRsvp.CreateForUser(eventId, userId.Value, guests)
            : PublicPageEventRsvp.CreateAnonymous(eventId, name, email, guests);

        _dbContext.PublicPageEventRsvps.Add(rsvp);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("RSVP created for event {EventId}", eventId);
        return rsvp;
    }

    public async Task CancelRsvpAsync(Guid rsvpId)
    {
        var rsvp = await _dbContext.PublicPageEventRsvps.FindAsync(rsvpId);
        if (rsvp != null)
        {
            rsvp.Cancel();
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Cancelled RSVP {RsvpId}", rsvpId);
        }
    }

    public async Task<IEnumerable<PublicPageEventRsvp>> GetEventRsvpsAsync(Guid eventId)
    {
        // Only confirmed RSVPs, oldest first, with the linked User loaded.
        return await _dbContext.PublicPageEventRsvps
            .Include(r => r.User)
            .Where(r => r.PublicPageEventId == eventId && r.Status == RsvpStatus.Confirmed)
            .OrderBy(r => r.RsvpDate)
            .ToListAsync();
    }

    // ========================================
    // Newsletter
    // ========================================

    public async Task<PublicPageNewsletter> SubscribeToNewsletterAsync(
        Guid pageId,
        string email,
        string? name = null,
        Guid? userId = null)
    {
        // The lookup compares against the lowercased email, so a stored address must be lowercase
        // to match.
        var existing = await _dbContext.PublicPageNewsletters
            .FirstOrDefaultAsync(n => n.PublicRailroadPageId == pageId && n.Email == email.ToLowerInvariant());

        if (existing != null)
        {
            // An unsubscribed record goes back to Pending with a fresh SubscribedAt. Any other
            // status, Active for example, is returned unchanged without a save.
            if (existing.Status == NewsletterSubscriptionStatus.Unsubscribed)
            {
                existing.Status = NewsletterSubscriptionStatus.Pending;
                existing.SubscribedAt = DateTime.UtcNow;
                existing.UpdatedAt = DateTime.UtcNow;
                await _dbContext.SaveChangesAsync();
                return existing;
            }
            return existing;
        }

        // No existing record matched, so a new subscription is created with the email as given.
        var subscription = PublicPageNewsletter.Create(pageId, email, name, userId);

        _dbContext.PublicPageNewsletters.Add(subscription);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Newsletter subscription created for {Email} on page {PageId}", email, pageId);
        return subscription;
    }

    public async Task UnsubscribeFromNewsletterAsync(Guid pageId, string email)
    {
        // Matched with the same lowercase comparison; an unknown page and email pair is a no-op.
        var subscription = await _dbContext.PublicPageNewsletters
            .FirstOrDefaultAsync(n => n.PublicRailroadPageId == pageId && n.Email == email.ToLowerInvariant());

        if (subscription != null)
        {
            subscription.Unsubscribe();
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Newsletter unsubscribed for {Email} on page {PageId}", email, pageId);
        }
    }

    public async Task ConfirmNewsletterSubscriptionAsync(string confirmationToken)
    {
        // The token is looked up across all pages; an unknown token does nothing.
        var subscription = await _dbContext.PublicPageNewsletters
            .FirstOrDefaultAsync(n => n.ConfirmationToken == confirmationToken);

        if (subscription != null)
        {
            subscription.Confirm();
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Newsletter subscription confirmed for {Email}", subscription.Email);
        }
    }

    public async Task<IEnumerable<PublicPageNewsletter>> GetNewsletterSubscribersAsync(Guid pageId, bool activeOnly = true)
    {
        var query = _dbContext.PublicPageNewsletters
            .Include(n => n.User)
            .Where(n => n.PublicRailroadPageId == pageId);

        // Active means both Status Active and IsConfirmed, so a confirmed but unsubscribed address
        // is left out.
        if (activeOnly)
            query = query.Where(n => n.Status == NewsletterSubscriptionStatus.Active && n.IsConfirmed);

        return await query.OrderByDescending(n => n.SubscribedAt).ToListAsync();
    }

    public async Task UpdateNewsletterPreferencesAsync(
        Guid subscriberId,
        NewsletterFrequency frequency,
        NewsletterTopics topics)
    {
        // Frequency and topics are set directly on the tracked entity; an unknown ID is a no-op.
        var subscription = await _dbContext.PublicPageNewsletters.FindAsync(subscriberId);
        if (subscription != null)
        {
            subscription.Frequency = frequency;
            subscription.Topics = topics;
            subscription.UpdatedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync();
        }
    }

    // ========================================
    // Virtual Tour
    // ========================================

    public async Task<IEnumerable<PublicPageVirtualTour>> GetVirtualTourPointsAsync(Guid pageId)
    {
        // Only visible tour points, in display order.
        return await _dbContext.PublicPageVirtualTours
            .Where(t => t.PublicRailroadPageId == pageId && t.IsVisible)
            .OrderBy(t => t.DisplayOrder)
            .ToListAsync();
    }

    public async Task<PublicPageVirtualTour> AddVirtualTourPointAsync(
        Guid pageId,
        string title,
        string photoUrl,
        TourPointType type)
    {
        // Same append rule as the other ordered lists: the first point gets order 1, otherwise the
        // highest order plus one.
        var maxOrder = await _dbContext.PublicPageVirtualTours
            .Where(t => t.PublicRailroadPageId == pageId)
            .MaxAsync(t => (int?)t.DisplayOrder) ?? 0;

        var point = PublicPageVirtualTour.Create(pageId, title, photoUrl, type, maxOrder + 1);

        _dbContext.PublicPageVirtualTours.Add(point);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Added virtual tour point {PointId} to page {PageId}", point.Id, pageId);
        return point;
    }

    public async Task<PublicPageVirtualTour> UpdateVirtualTourPointAsync(PublicPageVirtualTour point)
    {
        // Sets the timestamp, then marks the whole tour point as modified.
        point.UpdatedAt = DateTime.UtcNow;
        _dbContext.PublicPageVirtualTours.Update(point);
        await _dbContext.SaveChangesAsync();
        return point;
    }

    public async Task RemoveVirtualTourPointAsync(Guid pointId)
    {
        // An unknown ID is a no-op.
        var point = await _dbContext.PublicPageVirtualTours.FindAsync(pointId);
        if (point != null)
        {
            _dbContext.PublicPageVirtualTours.Remove(point);
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Removed virtual tour point {PointId}", pointId);
        }
    }

    public async Task ReorderVirtualTourAsync(Guid pageId, List<Guid> pointIds)
    {
        // Same renumbering as the other reorder methods: list position plus one, unknown IDs
        // skipped, unlisted points left unchanged.
        var points = await _dbContext.PublicPageVirtualTours
            .Where(t => t.PublicRailroadPageId == pageId)
            .ToListAsync();

        for (int i = 0; i < pointIds.Count; i++)
        {
            var point = points.FirstOrDefault(p => p.Id == pointIds[i]);
            if (point != null)
            {
                point.DisplayOrder = i + 1;
                point.UpdatedAt = DateTime.UtcNow;
            }
        }

        await _dbContext.SaveChangesAsync();
    }
}
