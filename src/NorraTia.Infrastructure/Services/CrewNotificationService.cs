/*
 * Sends crew notices as system notifications to the users linked to crew members. Each notice
 * names crew member ids, taken from an assignment or from the train's active assignments.
 * NotifyCrewAsync turns those ids into distinct linked user ids and sends one notification per
 * user, one after another. Crew members without a linked user are dropped in that lookup, while a
 * crew record update goes straight to the record's own user id.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Crew notices as system notifications (in-app row, then push) to the signed-in users behind the
/// crew members; a crew member with no linked user gets none.
/// </summary>
public class CrewNotificationService : ICrewNotificationService
{
    private readonly IApplicationDbContext _context;
    private readonly INotificationService _notificationService;

    public CrewNotificationService(IApplicationDbContext context, INotificationService notificationService)
    {
        _context = context;
        _notificationService = notificationService;
    }

    public Task NotifyCrewAssignedAsync(CrewAssignmentDto assignment, CancellationToken cancellationToken = default)
        => NotifyCrewAsync(new[] { assignment.CrewMemberId }, "Train assignment",
            $"You are assigned as {assignment.Role} on the train at DCC address {assignment.DccAddress}.", cancellationToken);

    /// <summary>
    /// The reason is appended only when it has text, e.g. " Reason: shift ended" after the release
    /// sentence.
    /// </summary>
    public Task NotifyCrewReleasedAsync(CrewAssignmentDto assignment, string? reason = null, CancellationToken cancellationToken = default)
        => NotifyCrewAsync(new[] { assignment.CrewMemberId }, "Released from train",
            $"You are released from the train at DCC address {assignment.DccAddress}." +
            (string.IsNullOrWhiteSpace(reason) ? "" : $" Reason: {reason}"), cancellationToken);

    /// <summary>
    /// Goes to the current crew member when one is named, else to every crew member active on the train.
    /// </summary>
    public async Task NotifyCrewChangeScheduledAsync(Guid trainId, Guid crewChangePointId, DateTime scheduledAtUtc, Guid? currentCrewMemberId, CancellationToken cancellationToken = default)
    {
        var crewMemberIds = currentCrewMemberId.HasValue
            ? new List<Guid> { currentCrewMemberId.Value }
            : await ActiveCrewOnTrainAsync(trainId, cancellationToken);
        // Only the time of day is written, as HH:mm (e.g. 14:05 UTC); the date is left out.
        await NotifyCrewAsync(crewMemberIds, "Crew change scheduled",
            $"Your crew change is scheduled for {scheduledAtUtc:HH:mm} UTC.", cancellationToken);
    }

    /// <summary>
    /// The reminder always goes to every crew member with an Active assignment on the train; with
    /// no active assignments, nothing is sent.
    /// </summary>
    public async Task NotifyCrewChangeReminderAsync(Guid trainId, Guid crewChangePointId, int minutesUntilChange, CancellationToken cancellationToken = default)
        => await NotifyCrewAsync(await ActiveCrewOnTrainAsync(trainId, cancellationToken), "Crew change soon",
            $"Your crew change is due in {minutesUntilChange} minutes.", cancellationToken);

    public async Task NotifyCrewMemberUpdatedAsync(CrewMemberDto crewMember, CancellationToken cancellationToken = default)
    {
        // Without a linked user nothing is sent, and no database lookup is made here.
        if (crewMember.UserId.HasValue)
        {
            await _notificationService.SendSystemNotificationAsync(crewMember.UserId.Value, "Crew record updated",
                $"{crewMember.Name} ({crewMember.Callsign}) is now {crewMember.Status}.", cancellationToken);
        }
    }

    private Task<List<Guid>> ActiveCrewOnTrainAsync(Guid trainId, CancellationToken cancellationToken)
        => _context.CrewAssignments
            .Where(a => a.TrainId == trainId && a.Status == CrewAssignmentStatus.Active)
            .Select(a => a.CrewMemberId)
            .ToListAsync(cancellationToken);

    private async Task NotifyCrewAsync(IEnumerable<Guid> crewMemberIds, string title, string message, CancellationToken cancellationToken)
    {
        // Distinct means a user linked to several of the named crew members gets a single
        // notification; an empty id list sends none.
        var ids = crewMemberIds.ToList();
        var userIds = await _context.CrewMembers
            .Where(m => ids.Contains(m.Id) && m.UserId != null)
            .Select(m => m.UserId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);
        // Each send is awaited in turn, so an exception stops the remaining sends.
        foreach (var userId in userIds)
        {
            await _notificationService.SendSystemNotificationAsync(userId, title, message, cancellationToken);
        }
    }
}
