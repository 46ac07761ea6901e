/*
 * Handles creating a club post and listing popular clubs, each call opening its own database
 * context from the factory. Post creation runs a fixed sequence of checks: input lengths, club
 * existence, membership status, the daily quota for the author's subscription tier, a five-minute
 * duplicate window, and the announcement role. Any failed check throws before anything is written.
 * Once all checks pass, it adds the post, updates the club and membership counters, and saves them
 * in one call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Club management and community features
/// </summary>
public partial class ClubService : IClubService
{
    public async Task<ClubPost> CreatePostAsync(
        Guid organizationId,
        Guid authorId,
        string title,
        string content,
        ClubPostType type)
    {
        // 1. Sanitize inputs for defense-in-depth
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Post title is required", nameof(title));
        
        // A title of exactly 200 characters passes and 201 throws; content is limited by the
        // shared MaxPostContentLength value instead.
        if (title.Length > 200)
            throw new ArgumentException($"Post title cannot exceed {200} characters", nameof(title));

        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Post content is required", nameof(content));

        if (content.Length > MaxPostContentLength)
            throw new ArgumentException($"Post content cannot exceed {MaxPostContentLength} characters", nameof(content));

        // A fresh context for this call, disposed on return; every entity tracked from here is
        // saved together at the end.
        await using var context = await _contextFactory.CreateDbContextAsync();

        // 2. Verify club & membership exist
        var club = await context.Organizations
            .Include(c => c.Members)
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .FirstOrDefaultAsync(c => c.Id == organizationId);

        // Deleted clubs and organizations that are not clubs are filtered out above, so both
        // report as not found.
        if (club == null)
            throw new InvalidOperationException($"Club {organizationId} not found");

        var membership = await context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.UserId == authorId);

        // 3. ENFORCE SUSPENSION STATUS at service layer (defense-in-depth)
        if (membership?.Status == MemberStatus.Suspended)
        {
            throw new InvalidOperationException("Your membership is suspended. You cannot post in this club.");
        }

        // A missing membership makes the suspended check above compare null, so it lands here;
        // suspended members get a different exception type from any other non-active status.
        if (membership == null || membership.Status != MemberStatus.Active)
            throw new UnauthorizedAccessException("You must be an active member to post in this club");

        // 4. Get subscription tier for quota enforcement
        var subscription = await _featureService.GetSubscriptionAsync(authorId);
        var today = DateTime.UtcNow.Date;
        
        // Counts the author's posts since UTC midnight across every club, not just this one,
        // because no organization filter applies.
        var todayPostCount = await context.ClubPosts
            .Where(p => p.AuthorId == authorId && p.CreatedAt >= today)
            .CountAsync();

        // Determine post quota based on tier
        int maxPostsPerDay = subscription?.Tier switch
        {
            SubscriptionTier.Basic => 5,
            SubscriptionTier.Starter => StarterMaxPostsPerDay,
            SubscriptionTier.Professional => 100,
            SubscriptionTier.Enterprise => int.MaxValue,
            SubscriptionTier.Premium => int.MaxValue,
            SubscriptionTier.Unlimited => int.MaxValue,
            _ => 5
        };

        // Example: a Basic author with 5 posts today gives 5 >= 5 and is refused. A missing
        // subscription also falls to 5, and the message names Basic.
        if (todayPostCount >= maxPostsPerDay)
        {
            throw new InvalidOperationException(
                $"You have reached the daily post limit ({maxPostsPerDay}) for the {subscription?.Tier.ToString() ?? "Basic"} tier. " +
                "Please upgrade or try again tomorrow.");
        }

        // 5. Check for duplicate/identical posts from same author (spam prevention)
        var recentDuplicates = await context.ClubPosts
            .Where(p => p.AuthorId == authorId 
                && p.Title == title 
                && p.Content == content
                && p.CreatedAt >= DateTime.UtcNow.AddMinutes(-5)) // Within last 5 minutes
            .AnyAsync();

        // A match needs the same author with identical title and content within the last five
        // minutes, in any club.
        if (recentDuplicates)
        {
            throw new InvalidOperationException("Duplicate post detected. Please wait before posting again.");
        }

        // 6. Create post
        var post = ClubPost.Create(organizationId, authorId, title, content, type);

        // Pin announcements by default (only for moderators/owners)
        if (type == ClubPostType.Announcement)
        {
            // This role check runs after the quota and duplicate checks. An announcement from a
            // plain member throws before Add, so nothing is stored.
            if (membership.Role == OrganizationRole.Owner || membership.Role == OrganizationRole.Staff
                || membership.Role == OrganizationRole.Moderator)
            {
                post.IsPinned = true;
            }
            else
            {
                throw new UnauthorizedAccessException("Only moderators can create announcements");
            }
        }

        context.ClubPosts.Add(post);

        // Update club stats
        club.IncrementPostCount();
        membership.RecordActivity();
        membership.IncrementPostCount();

        // The post insert and all three counter updates are committed in this single save.
        await context.SaveChangesAsync();

        _logger.LogInformation("User {AuthorId} created post {PostId} in club {OrganizationId}",
            authorId, post.Id, organizationId);

        return post;
    }

    /// <summary>
    /// Returns public, non-deleted clubs in the given category, ordered by member count and then by
    /// post count to break ties, capped at limit.
    /// </summary>
    public async Task<IEnumerable<Organization>> GetPopularClubsAsync(ClubCategory category, int limit = 20)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        var query = context.Organizations
            .Where(c => c.Type == OrganizationType.Club && c.ClubPrivacy == ClubPrivacy.Public && c.DeletedAt == null);

        query = query.Where(c => c.ClubCategory == category);

        return await query
            .OrderByDescending(c => c.ClubMemberCount)
            .ThenByDescending(c => c.PostCount)
            .Take(limit)
            .ToListAsync();
    }
}
