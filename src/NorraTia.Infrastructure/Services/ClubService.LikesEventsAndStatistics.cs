/*
 * Handles likes and comment reads for club posts, club events with RSVPs and check-in, and club
 * statistics for the ClubService class. Each method creates its own DbContext from _contextFactory
 * and disposes it on return, so no tracked entities carry over between calls. Stored counters are
 * kept in step with their rows in two ways: post LikeCount moves by one on each like or unlike,
 * while event AttendeeCount and the club member count are recounted from the rows. The last two
 * methods pass straight through to GetClubAsync and GetMembershipAsync.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Data;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using BaseEntity = NorraTia.SharedKernel.BaseEntity;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for community club management
/// </summary>
public partial class ClubService : IClubService
{
    #region Posts

    public async Task<IEnumerable<ClubPostComment>> GetPostCommentsAsync(Guid postId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Returns only visible top-level comments, oldest first. Replies arrive through the
        // Replies include rather than as separate entries, and that include applies no IsHidden
        // filter of its own.
        return await context.ClubPostComments
            .Include(c => c.User)
            .Include(c => c.Replies)
            .Where(c => c.PostId == postId && c.ParentCommentId == null && !c.IsHidden)
            .OrderBy(c => c.CreatedAt)
            .ToListAsync();
    }

    public async Task<ClubPostLike> LikePostAsync(Guid postId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        
        var existing = await context.ClubPostLikes
            .FirstOrDefaultAsync(l => l.PostId == postId && l.UserId == userId);
        
        // A repeated like returns the stored row and leaves LikeCount untouched, so the counter
        // only moves when a new row is added.
        if (existing != null) return existing;

        var like = ClubPostLike.Create(postId, userId);
        context.ClubPostLikes.Add(like);

        var post = await context.ClubPosts.FindAsync(postId);
        // If the post row is missing, the like is still saved but no counter changes.
        if (post != null)
        {
            post.LikeCount++;
        }

        // The new like row and the counter increment are written in one SaveChangesAsync call.
        await context.SaveChangesAsync();
        return like;
    }

    public async Task UnlikePostAsync(Guid postId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        
        var like = await context.ClubPostLikes
            .FirstOrDefaultAsync(l => l.PostId == postId && l.UserId == userId);
        
        if (like != null)
        {
            context.ClubPostLikes.Remove(like);

            var post = await context.ClubPosts.FindAsync(postId);
            if (post != null)
            {
                // Clamped so a counter already at 0 stays 0 instead of going to -1.
                post.LikeCount = Math.Max(0, post.LikeCount - 1);
            }

            await context.SaveChangesAsync();
        }
    }

    public async Task<bool> HasLikedPostAsync(Guid postId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.ClubPostLikes
            .AnyAsync(l => l.PostId == postId && l.UserId == userId);
    }

    public async Task<IEnumerable<ClubPostLike>> GetPostLikesAsync(Guid postId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.ClubPostLikes
            .Include(l => l.User)
            .Where(l => l.PostId == postId)
            .OrderByDescending(l => l.LikedAt)
            .ToListAsync();
    }

    #endregion

    #region Events

    public async Task<ClubEvent?> GetEventAsync(Guid eventId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.ClubEvents
            .Include(e => e.Organization)
            .Include(e => e.Organizer)
            .Include(e => e.Attendees)
            .FirstOrDefaultAsync(e => e.Id == eventId);
    }

    public async Task<IEnumerable<ClubEvent>> GetClubEventsAsync(Guid organizationId, bool upcomingOnly = true)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        
        var query = context.ClubEvents
            .Include(e => e.Organizer)
            .Where(e => e.OrganizationId == organizationId && !e.IsCancelled);

        // Upcoming means starting after the current UTC time, so an event already under way is
        // excluded. Cancelled events are filtered out in both modes.
        if (upcomingOnly)
            query = query.Where(e => e.StartDateTime > DateTime.UtcNow);

        return await query.OrderBy(e => e.StartDateTime).ToListAsync();
    }

    public async Task<ClubEvent> UpdateEventAsync(Guid eventId, ClubEvent clubEvent)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        
        var existing = await context.ClubEvents.FindAsync(eventId);
        if (existing == null)
            throw new InvalidOperationException($"Event {eventId} not found");

        // Only these six fields are copied from clubEvent. Its other properties, such as Id or
        // OrganizationId, are ignored, and UpdatedAt is set here.
        existing.Title = clubEvent.Title;
        existing.Description = clubEvent.Description;
        existing.StartDateTime = clubEvent.StartDateTime;
        existing.EndDateTime = clubEvent.EndDateTime;
        existing.LocationName = clubEvent.LocationName;
        existing.Address = clubEvent.Address;
        existing.UpdatedAt = DateTime.UtcNow;

        await context.SaveChangesAsync();
        return existing;
    }

    public async Task CancelEventAsync(Guid eventId, Guid userId, string reason)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        
        var evt = await context.ClubEvents.FindAsync(eventId);
        // A missing event is a silent no-op, unlike UpdateEventAsync, which throws.
        if (evt != null)
        {
            evt.Cancel(reason);
            await context.SaveChangesAsync();
        }
    }

    public async Task<ClubEventAttendee> RsvpToEventAsync(Guid eventId, Guid userId, int guestCount = 1)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        
        var existing = await context.ClubEventAttendees
            .FirstOrDefaultAsync(a => a.EventId == eventId && a.UserId == userId);

        // An RSVP repeated by the same user, including after a cancellation, reuses the existing
        // row. The row is set back to Attending with the new guest count instead of adding a
        // second row.
        if (existing != null)
        {
            existing.GuestCount = guestCount;
            existing.Status = RsvpStatus.Attending;
        }
        else
        {
            existing = ClubEventAttendee.Create(eventId, userId, guestCount);
            context.ClubEventAttendees.Add(existing);
        }

        // Saved first so that the database-side sum below includes this row's current status and
        // guest count.
        await context.SaveChangesAsync();

        var evt = await context.ClubEvents.FindAsync(eventId);
        if (evt != null)
        {
            // AttendeeCount is the sum of GuestCount over attending rows, not a row count. For
            // example, two RSVPs with guest counts 1 and 3 give 4.
            evt.AttendeeCount = await context.ClubEventAttendees
                .Where(a => a.EventId == eventId && a.Status == RsvpStatus.Attending)
                .SumAsync(a => a.GuestCount);
        }

        await context.SaveChangesAsync();
        return existing;
    }

    public async Task CancelRsvpAsync(Guid eventId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        
        var attendee = await context.ClubEventAttendees
            .FirstOrDefaultAsync(a => a.EventId == eventId && a.UserId == userId);

        if (attendee != null)
        {
            // The row is marked cancelled rather than deleted. It stays in place, so a later
            // RsvpToEventAsync call finds and reuses it.
            attendee.Cancel();
            await context.SaveChangesAsync();
            
            var evt = await context.ClubEvents.FindAsync(eventId);
            if (evt != null)
            {
                // This is the same recount as in RsvpToEventAsync, run after the cancellation is
                // saved so the cancelled row no longer contributes.
                evt.AttendeeCount = await context.ClubEventAttendees
                    .Where(a => a.EventId == eventId && a.Status == RsvpStatus.Attending)
                    .SumAsync(a => a.GuestCount);
            }

            await context.SaveChangesAsync();
        }
    }

    public async Task<IEnumerable<ClubEventAttendee>> GetEventAttendeesAsync(Guid eventId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Cancelled RSVPs are left out. The list is ordered by when each RSVP was made.
        return await context.ClubEventAttendees
            .Include(a => a.User)
            .Where(a => a.EventId == eventId && a.Status == RsvpStatus.Attending)
            .OrderBy(a => a.RsvpDate)
            .ToListAsync();
    }

    public async Task CheckInAttendeeAsync(Guid eventId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        
        var attendee = await context.ClubEventAttendees
            .FirstOrDefaultAsync(a => a.EventId == eventId && a.UserId == userId);

        // Does nothing when the user has no RSVP row for the event.
        if (attendee != null)
        {
            attendee.CheckIn();
            await context.SaveChangesAsync();
        }
    }

    #endregion

    #region Statistics & Settings

    public async Task<Dictionary<string, object>> GetClubStatisticsAsync(Guid organizationId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Only non-deleted organizations of type Club match. Any other id produces an empty
        // dictionary rather than an error.
        var club = await context.Organizations
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .FirstOrDefaultAsync(c => c.Id == organizationId);

        if (club == null)
            return new Dictionary<string, object>();

        // memberCount and postCount are read from counters stored on the organization, with a null
        // member count reported as 0. The other three values are counted live, so they can
        // disagree with memberCount until UpdateClubCountsAsync refreshes it.
        return new Dictionary<string, object>
        {
            ["memberCount"] = club.ClubMemberCount ?? 0,
            ["postCount"] = club.PostCount,
            ["eventCount"] = await context.ClubEvents.CountAsync(e => e.OrganizationId == organizationId),
            ["activeMembers"] = await context.OrganizationMemberships.CountAsync(m => 
                m.OrganizationId == organizationId && 
                m.Status == MemberStatus.Active && 
                m.LastActivityAt > DateTime.UtcNow.AddDays(-30)),
            ["pendingMembers"] = await context.OrganizationMemberships.CountAsync(m => 
                m.OrganizationId == organizationId && 
                m.Status == MemberStatus.Pending)
        };
    }

    public async Task UpdateClubCountsAsync(Guid organizationId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        var club = await context.Organizations
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .FirstOrDefaultAsync(c => c.Id == organizationId);

        if (club != null)
        {
            // This counts every Active membership regardless of recent activity, so it can exceed
            // the activeMembers statistic above.
            var memberCount = await context.OrganizationMemberships.CountAsync(m => 
                m.OrganizationId == organizationId && m.Status == MemberStatus.Active);
            
            club.UpdateClubMemberCount(memberCount);
            await context.SaveChangesAsync();
        }
    }

    #endregion

    #region Legacy Compatibility

    public async Task<Result<Organization>> GetClubByIdAsync(Guid organizationId)
    {
        // Returns the Result from GetClubAsync unchanged.
        return await GetClubAsync(organizationId);
    }

    public async Task<Result<OrganizationMembership>> GetUserMembershipAsync(Guid organizationId, Guid userId)
    {
        // Returns the Result from GetMembershipAsync unchanged.
        return await GetMembershipAsync(organizationId, userId);
    }

    #endregion
}
