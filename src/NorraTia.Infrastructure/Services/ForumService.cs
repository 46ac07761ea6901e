using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Implementation of forum service for security checks and permissions
/// </summary>
public class ForumService : IForumService
{
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly ILogger<ForumService> _logger;

    public ForumService(
        IDbContextFactory<TenantDbContext> contextFactory,
        ILogger<ForumService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>
    /// Check if user can post in the specified category.
    /// Validates: category exists, category not archived, user is org member with appropriate role.
    /// </summary>
    public async Task<bool> CanUserPostInCategoryAsync(Guid userId, Guid categoryId, CancellationToken cancellationToken = default)
    {
        try
        {
            // A fresh context per call keeps this check independent of any caller's context and
            // change tracking; it is disposed before the method returns.
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Look up category without tenant filter to get org ID
            var category = await context.ForumCategories
                .IgnoreQueryFilters()
                .Where(c => c.Id == categoryId && c.DeletedAt == null)
                .Select(c => new { c.OrganizationId, c.IsPrivate, c.IsArchived })
                .FirstOrDefaultAsync(cancellationToken);

            // Soft-deleted categories are excluded by the query, so a deleted category is treated
            // the same as a missing one.
            if (category == null)
            {
                _logger.LogWarning("Category {CategoryId} not found", categoryId);
                return false;
            }

            // Archived blocks everyone, including Owners and Admins, and is checked before
            // membership so no role can override it.
            if (category.IsArchived)
            {
                _logger.LogDebug("Category {CategoryId} is archived, user {UserId} cannot post", categoryId, userId);
                return false;
            }

            // Look up user's membership in the category's organization
            var membership = await context.OrganizationMemberships
                .IgnoreQueryFilters()
                .Where(m => m.UserId == userId && m.OrganizationId == category.OrganizationId && m.DeletedAt == null)
                .Select(m => new { m.Role })
                .FirstOrDefaultAsync(cancellationToken);

            // Membership is looked up in the category's own organisation, so a user belonging only
            // to a different tenant gets false here.
            if (membership == null)
            {
                _logger.LogDebug("User {UserId} is not a member of organization {OrganizationId}", userId, category.OrganizationId);
                return false;
            }

            // Viewers cannot post
            if (membership.Role == Domain.Enums.OrganizationRole.Viewer)
            {
                _logger.LogDebug("User {UserId} has Viewer role, cannot post", userId);
                return false;
            }

            // If category is private, check that user has appropriate access
            if (category.IsPrivate)
            {
                // Private categories require Admin or Owner role
                var hasPrivateAccess = membership.Role is Domain.Enums.OrganizationRole.Owner or Domain.Enums.OrganizationRole.Admin;
                // Private categories leave Member-level roles out; only Owner and Admin pass, and
                // Viewer was already rejected above.
                if (!hasPrivateAccess)
                {
                    _logger.LogDebug("User {UserId} does not have access to private category {CategoryId}", userId, categoryId);
                }
                return hasPrivateAccess;
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than mapped to false, so a cancelled request is not
            // mistaken for a denied permission.
            _logger.LogDebug("CanUserPostInCategoryAsync cancelled for user {UserId}, category {CategoryId}", userId, categoryId);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure denies posting, so a database error can never grant access.
            _logger.LogError(ex, "Error checking if user {UserId} can post in category {CategoryId}", userId, categoryId);
            return false;
        }
    }

    /// <summary>
    /// Check if user is a moderator (admin or owner) in the organization.
    /// </summary>
    public async Task<bool> IsUserModerator(Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var membership = await context.OrganizationMemberships
                .IgnoreQueryFilters()
                .Where(m => m.UserId == userId && m.OrganizationId == organizationId && m.DeletedAt == null)
                .Select(m => new { m.Role })
                .FirstOrDefaultAsync(cancellationToken);

            // A user with no live membership in this organisation is never a moderator.
            if (membership == null)
                return false;

            // Moderator means the same two roles that may post in private categories; keep both
            // lists in step if roles change.
            var isModerator = membership.Role is Domain.Enums.OrganizationRole.Owner or Domain.Enums.OrganizationRole.Admin;

            _logger.LogDebug("User {UserId} moderator status in org {OrganizationId}: {IsModerator}",
                userId, organizationId, isModerator);

            return isModerator;
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("IsUserModerator cancelled for user {UserId}, org {OrganizationId}", userId, organizationId);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking moderator status for user {UserId} in org {OrganizationId}", userId, organizationId);
            return false;
        }
    }

    /// <summary>
    /// Send notifications to all subscribers of a forum thread.
    /// Currently logs the notification.
    /// </summary>
    public async Task NotifyThreadSubscribersAsync(
        Guid threadId,
        Guid excludeUserId,
        string action,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Thread notification: ThreadId={ThreadId}, Action={Action}, ExcludeUser={ExcludeUserId}",
                threadId, action, excludeUserId);

            // The method only logs; excludeUserId is recorded but no one is actually sent
            // anything.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error notifying thread subscribers for thread {ThreadId}", threadId);
        }
    }

    /// <summary>
    /// Update search index for a forum thread.
    /// Data is already indexed when thread is saved to the database, so this only logs the request.
    /// </summary>
    public async Task UpdateThreadSearchIndexAsync(Guid threadId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Search index update requested for thread {ThreadId}", threadId);

            // No explicit action needed - DB queries automatically reflect saved data

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating search index for thread {ThreadId}", threadId);
        }
    }

    /// <summary>
    /// Get trending tags across forum threads in an organization.
    /// Counts tag occurrences from thread Tags field (comma-separated).
    /// </summary>
    public async Task<List<string>> GetTrendingTagsAsync(
        Guid organizationId,
        int count = 10,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            context.SetTenantId(organizationId);

            // The window is computed in UTC, so CreatedAt is compared as a UTC value; thread age
            // is measured from now, not from midnight.
            var thirtyDaysAgo = DateTime.UtcNow.AddDays(-30);

            // Query tags from recent active threads in the organization
            var recentTags = await context.ForumThreads
                .IgnoreQueryFilters()
                .Where(t => t.OrganizationId == organizationId
                    && t.DeletedAt == null
                    && !t.IsArchived
                    && t.CreatedAt >= thirtyDaysAgo
                    && !string.IsNullOrEmpty(t.Tags))
                .Select(t => t.Tags)
                .ToListAsync(cancellationToken);

            // Parse and count tags
            var tagCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var tagsString in recentTags)
            {
                // The query already dropped null and empty Tags, but whitespace-only strings still
                // reach here and are skipped.
                if (string.IsNullOrWhiteSpace(tagsString))
                    continue;

                foreach (var tag in tagsString.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Tags are trimmed and lower-cased, so "Bridge", " bridge" and "BRIDGE" all
                    // count as one tag, "bridge"; the case-insensitive dictionary is then a second
                    // guard.
                    var normalized = tag.Trim().ToLowerInvariant();
                    if (!string.IsNullOrEmpty(normalized))
                    {
                        // TryGetValue leaves existingCount at 0 for a new tag, so the first
                        // sighting stores 1. Example: "a,b" and "a" give a=2, b=1.
                        tagCounts.TryGetValue(normalized, out var existingCount);
                        tagCounts[normalized] = existingCount + 1;
                    }
                }
            }

            // Sort by frequency and take top N
            var trendingTags = tagCounts
                .OrderByDescending(kvp => kvp.Value)
                .Take(count)
                .Select(kvp => kvp.Key)
                .ToList();

            _logger.LogDebug("Found {Count} trending tags for organization {OrganizationId}",
                trendingTags.Count, organizationId);

            return trendingTags;
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("GetTrendingTagsAsync cancelled for organization {OrganizationId}", organizationId);
            throw;
        }
        catch (Exception ex)
        {
            // Errors yield an empty list instead of throwing, so callers cannot tell a failure
            // apart from no recent tags.
            _logger.LogError(ex, "Error getting trending tags for organization {OrganizationId}", organizationId);
            return new List<string>();
        }
    }
}
