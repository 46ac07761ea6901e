using NorraTia.Application.DTOs.Crew;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for sending notifications to crew members about assignments, changes, and reminders.
/// </summary>
public interface ICrewNotificationService
{
    /// <summary>
    /// Notify crew member they've been assigned to a train
    /// </summary>
    Task NotifyCrewAssignedAsync(CrewAssignmentDto assignment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify crew member they've been released from a train
    /// </summary>
    Task NotifyCrewReleasedAsync(CrewAssignmentDto assignment, string? reason = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify crew of upcoming crew change point approach
    /// </summary>
    Task NotifyCrewChangeScheduledAsync(
        Guid trainId,
        Guid crewChangePointId,
        DateTime scheduledAtUtc,
        Guid? currentCrewMemberId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify crew change is imminent (reminder)
    /// </summary>
    Task NotifyCrewChangeReminderAsync(
        Guid trainId,
        Guid crewChangePointId,
        int minutesUntilChange,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Push crew member update to all clients
    /// </summary>
    Task NotifyCrewMemberUpdatedAsync(CrewMemberDto crewMember, CancellationToken cancellationToken = default);
}
