/*
 * Handles club member moderation and club posts. Each method opens its own context from
 * _contextFactory and saves at most once. When a lookup finds no row, the call ends quietly with
 * nothing written, so callers get no signal that an id was wrong. Approving, reactivating and
 * removing members recompute the club's ClubMemberCount from stored Active memberships, adjusted
 * for the one change not yet saved. Comment creation and deletion keep the post's CommentCount in
 * step.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

public partial class ClubService : IClubService
{
    // ────────────────────────────────────────────────────────────────────────
    // MEMBER MANAGEMENT
    // ────────────────────────────────────────────────────────────────────────

    public async Task<IEnumerable<OrganizationMembership>> GetPendingMembersAsync(Guid organizationId)
    {
        return await GetMembersAsync(organizationId, MemberStatus.Pending);
    }

    public async Task ApproveMemberAsync(Guid organizationId, Guid memberId, Guid approvedById)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // memberId is the membership row's Id, not a user id, and the row must also belong to
        // organizationId. An id from another club matches nothing and the call does nothing.
        var member = await context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.Id == memberId && m.OrganizationId == organizationId);
        
        if (member != null)
        {
            member.Activate();

            // Update club member count
            var club = await context.Organizations
                .FirstOrDefaultAsync(c => c.Id == organizationId && c.Type == OrganizationType.Club && c.DeletedAt == null);
            if (club != null)
            {
                // CountAsync queries the database before SaveChangesAsync, so the pending Activate
                // is not yet in this count. For example, four stored Active members give a new
                // count of five.
                var count = await context.OrganizationMemberships
                    .CountAsync(m => m.OrganizationId == organizationId && m.Status == MemberStatus.Active);
                club.UpdateClubMemberCount(count + 1); // +1 for the newly approved member
            }

            await context.SaveChangesAsync();
        }
    }

    public async Task RejectMemberAsync(Guid organizationId, Guid memberId, Guid rejectedById)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var member = await context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.Id == memberId && m.OrganizationId == organizationId);
        
        if (member != null)
        {
            // Rejection ends the membership without touching ClubMemberCount.
            member.EndMembership("Rejected");
            
            await context.SaveChangesAsync();
        }
    }

    public async Task SuspendMemberAsync(Guid organizationId, Guid memberId, Guid suspendedById)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var member = await context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.Id == memberId && m.OrganizationId == organizationId);
        
        if (member != null)
        {
            // The reason text records only the UTC date in year-month-day form, with no time of
            // day.
            member.Suspend($"Suspended by admin on {DateTime.UtcNow:yyyy-MM-dd}");
            
            await context.SaveChangesAsync();
        }
    }

    public async Task ReactivateMemberAsync(Guid organizationId, Guid memberId, Guid reactivatedById)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var member = await context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.Id == memberId && m.OrganizationId == organizationId);
        
        if (member != null)
        {
            member.Activate();

            // Update club member count
            var club = await context.Organizations
                .FirstOrDefaultAsync(c => c.Id == organizationId && c.Type == OrganizationType.Club && c.DeletedAt == null);
            if (club != null)
            {
                // The count reads the stored rows, where the reactivated member is not yet Active, so
                // that row is left out and counted here.
                var activeCount = await context.OrganizationMemberships
                    .CountAsync(m => m.OrganizationId == organizationId && m.Id != member.Id && m.Status == MemberStatus.Active);
                club.UpdateClubMemberCount(activeCount + 1);
            }

            await context.SaveChangesAsync();
        }
    }

    public async Task RemoveMemberAsync(Guid organizationId, Guid memberId, Guid removedById, string reason = null)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var member = await context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.Id == memberId && m.OrganizationId == organizationId);
        
        if (member != null)
        {
            // Prevent removing the owner
            if (member.Role == OrganizationRole.Owner)
            {
                // An owner row is left untouched: the call logs a warning and returns without
                // throwing, and nothing is saved.
                _logger.LogWarning("Cannot remove owner from club {ClubId}", organizationId);
                return;
            }

            // Only a null reason falls back to the default text; an empty string is stored as
            // given.
            member.EndMembership(reason ?? "Removed by administrator");

            // Update club member count
            var club = await context.Organizations
                .FirstOrDefaultAsync(c => c.Id == organizationId && c.Type == OrganizationType.Club && c.DeletedAt == null);
            if (club != null)
            {
                // The count reads the stored rows, where the removed member is still Active, so that
                // row is left out.
                var remainingCount = await context.OrganizationMemberships
                    .CountAsync(m => m.OrganizationId == organizationId && m.Id != member.Id && m.Status == MemberStatus.Active);
                // With five stored Active members including this one, the query excludes its row
                // and the club count becomes four.
                club.UpdateClubMemberCount(remainingCount);
            }

            await context.SaveChangesAsync();
        }
    }

    public async Task PromoteMemberAsync(Guid organizationId, Guid memberId, OrganizationRole newRole, Guid promotedById)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var member = await context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.Id == memberId && m.OrganizationId == organizationId);
        
        if (member != null)
        {
            // Any role value is passed through, and the club member count is not changed.
            member.UpdateRole(newRole);
            
            await context.SaveChangesAsync();
        }
    }

    public async Task UpdateMemberActivityAsync(Guid organizationId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Unlike the other member methods, this looks up by user id rather than membership id, and
        // it takes the first matching row if there are several.
        var member = await context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.UserId == userId);
        
        if (member != null)
        {
            member.RecordActivity();
            
            await context.SaveChangesAsync();
        }
    }

    // ────────────────────────────────────────────────────────────────────────
    // POSTS / DISCUSSIONS
    // ────────────────────────────────────────────────────────────────────────

    // CreatePostAsync: the one copy, with its quota and spam checks, is in ClubService.CreatePost.cs.

    public async Task<ClubPost> GetPostAsync(Guid postId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Returns null when no post has this id. The author, comments and likes are loaded eagerly
        // before the context is disposed, so the returned graph needs no live context.
        return await context.ClubPosts
            .Include(p => p.Author)
            .Include(p => p.Comments)
            .Include(p => p.Likes)
            .FirstOrDefaultAsync(p => p.Id == postId);
    }

    public async Task<IEnumerable<ClubPost>> GetClubPostsAsync(Guid organizationId, int page = 1, int pageSize = 20)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        
        // IgnoreQueryFilters switches off the global filters for this query, so the hidden and
        // deleted checks in Where are what exclude those posts. Pinned posts come first, then the
        // most recently active. For example, page 3 with pageSize 20 skips 40 rows and returns up
        // to 20.
        return await context.ClubPosts
            .IgnoreQueryFilters()
            .Include(p => p.Author)
            .Where(p => p.OrganizationId == organizationId && !p.IsHidden && p.DeletedAt == null)
            .OrderByDescending(p => p.IsPinned)
            .ThenByDescending(p => p.LastActivityAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();
    }

    public async Task<ClubPost> EditPostAsync(Guid postId, Guid userId, string newTitle, string newContent)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        
        var post = await context.ClubPosts
            .Include(p => p.Author)
            .FirstOrDefaultAsync(p => p.Id == postId);
            
        // An edit by anyone but the author is ignored rather than refused.
        if (post != null && post.AuthorId == userId)
        {
            post.Edit(newTitle, newContent);
            
            await context.SaveChangesAsync();
        }
        // The post is returned whether or not it was edited, and null when the id is unknown. The
        // result alone does not tell an ignored edit from a saved one.
        return post;
    }

    public async Task DeletePostAsync(Guid postId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var post = await context.ClubPosts.FindAsync(postId);
        // Only the author can delete; any other user id makes the call a no-op.
        if (post != null && post.AuthorId == userId)
        {
            context.ClubPosts.Remove(post);
            await context.SaveChangesAsync();
        }
    }

    public async Task PinPostAsync(Guid postId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var post = await context.ClubPosts.FindAsync(postId);
        if (post != null)
        {
            // Pinning goes through the entity's Pin method, while UnpinPostAsync sets IsPinned
            // directly.
            post.Pin();
            await context.SaveChangesAsync();
        }
    }

    public async Task UnpinPostAsync(Guid postId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var post = await context.ClubPosts.FindAsync(postId);
        if (post != null)
        {
            post.IsPinned = false;
            await context.SaveChangesAsync();
        }
    }

    public async Task LockPostAsync(Guid postId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var post = await context.ClubPosts.FindAsync(postId);
        if (post != null)
        {
            post.Lock();
            await context.SaveChangesAsync();
        }
    }

    public async Task UnlockPostAsync(Guid postId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var post = await context.ClubPosts.FindAsync(postId);
        if (post != null)
        {
            // Unlocking sets IsLocked directly instead of going through an entity method the way
            // LockPostAsync uses Lock.
            post.IsLocked = false;
            await context.SaveChangesAsync();
        }
    }

    public async Task RecordPostViewAsync(Guid postId, Guid? viewerUserId = null)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var post = await context.ClubPosts.FindAsync(postId);
        if (post != null)
        {
            post.RecordView();
            await context.SaveChangesAsync();
        }
    }

    public async Task<ClubPostComment> AddPostCommentAsync(Guid postId, Guid userId, string content, Guid? parentCommentId = null)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // The comment is tracked before the post is looked up, so it is saved even when no post
        // with this id is found. Only the counter and activity update depend on finding the post.
        var comment = ClubPostComment.Create(postId, userId, content, parentCommentId);
        context.ClubPostComments.Add(comment);
        
        var post = await context.ClubPosts.FindAsync(postId);
        if (post != null)
        {
            post.CommentCount++;
            post.UpdateActivity();
        }
        
        await context.SaveChangesAsync();
        return comment;
    }

    public async Task<ClubPostComment> EditPostCommentAsync(Guid commentId, Guid userId, string newContent)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var comment = await context.ClubPostComments.FindAsync(commentId);
        // As with EditPostAsync, a non-author's edit is skipped, and the comment is still
        // returned.
        if (comment != null && comment.UserId == userId)
        {
            comment.Edit(newContent);
            await context.SaveChangesAsync();
        }
        return comment;
    }

    public async Task DeletePostCommentAsync(Guid commentId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var comment = await context.ClubPostComments.FindAsync(commentId);
        if (comment != null && comment.UserId == userId)
        {
            context.ClubPostComments.Remove(comment);
            var post = await context.ClubPosts.FindAsync(comment.PostId);
            if (post != null)
            {
                // The clamp keeps the counter from going negative: a post whose count is already 0
                // stays at 0 rather than dropping to -1.
                post.CommentCount = Math.Max(0, post.CommentCount - 1);
            }
            // The comment removal and the counter change are written together by this one save.
            await context.SaveChangesAsync();
        }
    }
}
