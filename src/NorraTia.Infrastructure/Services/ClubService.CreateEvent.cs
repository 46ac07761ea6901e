/*
 * Validates and stores a new club event. The arguments are checked first, then one database
 * context confirms the club exists and is not deleted, that the organizer is an active member,
 * that their role or subscription tier allows creating events, and that no uncancelled event
 * starts at the same instant. The tier found for the organizer also caps the event's attendee
 * limit before the entity is added and saved. Every failing check throws before anything is
 * written.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Implementation of club management service
/// </summary>
public partial class ClubService : IClubService
{
    /// <summary>
    /// Create a new event in a club
    /// </summary>
    public async Task<ClubEvent> CreateEventAsync(
        Guid organizationId,
        Guid organizerId,
        string title,
        string description,
        DateTime startDateTime,
        EventType eventType)
    {
        // Validate inputs
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Event title is required", nameof(title));
        if (title.Length > 200)
            throw new ArgumentException("Event title cannot exceed 200 characters", nameof(title));
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Event description is required", nameof(description));
        if (description.Length > 5000)
            throw new ArgumentException("Event description cannot exceed 5000 characters", nameof(description));
        // Compares against UtcNow, so callers are expected to pass a UTC time; a start time equal
        // to the current instant is also rejected.
        if (startDateTime <= DateTime.UtcNow)
            throw new ArgumentException("Event start date must be in the future", nameof(startDateTime));

        // The context is created per call and disposed when the method returns, so the lookups,
        // the conflict check and the save all run on the same context.
        await using var context = await _contextFactory.CreateDbContextAsync();
        
        // Validate organization exists and is a Club
        var organization = await context.Organizations
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .FirstOrDefaultAsync(c => c.Id == organizationId);

        if (organization == null)
            throw new InvalidOperationException($"Club {organizationId} not found");

        // Validate user is an active member of the club
        var membership = await context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.UserId == organizerId);

        if (membership == null || membership.Status != MemberStatus.Active)
            throw new UnauthorizedAccessException("You must be an active member to create events");

        // Enforce event creation permission gate by subscription tier
        var orgSubscription = await _featureService.GetSubscriptionAsync(organizerId);
        // Owners and moderators pass regardless of tier, while other members need Pro or higher. A
        // null subscription makes the lifted comparison false, so this check does not throw for
        // it.
        if (membership.Role != OrganizationRole.Owner && membership.Role != OrganizationRole.Moderator &&
            orgSubscription?.Tier < SubscriptionTier.Pro)
        {
            throw new UnauthorizedAccessException(
                "Only moderators can create events in Basic/Starter tiers. Upgrade to Pro to allow all members to create events.");
        }

        // Check for event conflicts (same time)
        var conflict = await context.ClubEvents
            .AnyAsync(e => e.OrganizationId == organizationId
                        && e.StartDateTime == startDateTime
                        && !e.IsCancelled);

        // Only events with exactly the same start time count, so events one minute apart do not
        // conflict, and cancelled events are ignored.
        if (conflict)
            throw new InvalidOperationException("An event is already scheduled at this time");

        // Determine attendance limit by tier
        // Basic: 10, Starter: 50, Pro: 200, higher tiers: unlimited
        var attendanceLimit = orgSubscription?.Tier switch
        {
            SubscriptionTier.Basic => 10,
            SubscriptionTier.Starter => 50,
            SubscriptionTier.Pro => 200,
            SubscriptionTier.Business => int.MaxValue,
            SubscriptionTier.Enterprise => int.MaxValue,
            SubscriptionTier.Unlimited => int.MaxValue,
            _ => 10
        };

        var clubEvent = ClubEvent.Create(organizationId, organizerId, title, description, startDateTime, eventType);
        
        // Set the attendee limit based on tier
        if (clubEvent.MaxAttendees == 0 || clubEvent.MaxAttendees > attendanceLimit)
        {
            // A limit of 0 or one above the tier cap is replaced. With Starter, 0 or 500 becomes
            // 50, while 30 stays 30. A null tier falls to the default cap of 10.
            clubEvent.MaxAttendees = attendanceLimit;
        }

        context.ClubEvents.Add(clubEvent);
        // The log line below runs only if this save completes without throwing.
        await context.SaveChangesAsync();

        _logger.LogInformation("User {OrganizerId} created event {EventId} for club {OrganizationId}", organizerId, clubEvent.Id, organizationId);

        return clubEvent;
    }

    // CreatePostAsync: the one copy, with its quota and spam checks, is in ClubService.CreatePost.cs.
}
