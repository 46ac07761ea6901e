namespace NorraTia.Domain.Events.Duplicates;

/// <summary>
/// Domain event raised when a user dismisses a duplicate group as not duplicates (false positive).
/// </summary>
public sealed class DuplicateGroupDismissedEvent : NorraTia.SharedKernel.IDomainEvent
{
    public Guid GroupId { get; }
    public Guid OrganizationId { get; }
    public Guid DismissedByUserId { get; }
    public DateTime OccurredAt { get; }

    /// <summary>
    /// Every field, including OccurredAt, is caller-supplied; nothing here is filled from the
    /// clock.
    /// </summary>
    public DuplicateGroupDismissedEvent(Guid groupId, Guid organizationId, Guid dismissedByUserId, DateTime occurredAt)
    {
        GroupId = groupId;
        OrganizationId = organizationId;
        DismissedByUserId = dismissedByUserId;
        OccurredAt = occurredAt;
    }
}
