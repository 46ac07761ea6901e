namespace NorraTia.Domain.Events.Duplicates;

/// <summary>
/// Domain event raised when a duplicate group's children are merged into a parent.
/// </summary>
public sealed class DuplicateGroupMergedEvent : NorraTia.SharedKernel.IDomainEvent
{
    public Guid GroupId { get; }
    public Guid OrganizationId { get; }
    public Guid TargetParentItemId { get; }
    public Guid MergedByUserId { get; }
    public DateTime OccurredAt { get; }

    /// <summary>
    /// TargetParentItemId names the item that the group's children are merged into; OccurredAt is
    /// caller-supplied.
    /// </summary>
    public DuplicateGroupMergedEvent(Guid groupId, Guid organizationId, Guid targetParentItemId, Guid mergedByUserId, DateTime occurredAt)
    {
        GroupId = groupId;
        OrganizationId = organizationId;
        TargetParentItemId = targetParentItemId;
        MergedByUserId = mergedByUserId;
        OccurredAt = occurredAt;
    }
}
