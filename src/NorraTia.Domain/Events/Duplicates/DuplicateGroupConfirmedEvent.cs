namespace NorraTia.Domain.Events.Duplicates;

/// <summary>
/// Domain event raised when a user confirms a duplicate group as true duplicates.
/// </summary>
public sealed class DuplicateGroupConfirmedEvent : NorraTia.SharedKernel.IDomainEvent
{
    public Guid GroupId { get; }
    public Guid OrganizationId { get; }
    public Guid ConfirmedByUserId { get; }
    public DateTime OccurredAt { get; }

    /// <summary>
    /// There is no parameterless form, so every field, including OccurredAt, must be supplied by
    /// the caller.
    /// </summary>
    public DuplicateGroupConfirmedEvent(Guid groupId, Guid organizationId, Guid confirmedByUserId, DateTime occurredAt)
    {
        GroupId = groupId;
        OrganizationId = organizationId;
        ConfirmedByUserId = confirmedByUserId;
        OccurredAt = occurredAt;
    }
}
