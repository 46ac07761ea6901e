/*
 * Models a request for track time on a layout, optionally on one edge and gang, through a fixed
 * lifecycle. A Requested window becomes Approved or Denied, Start moves Approved to Active, and
 * Complete moves Active to Complete. Each transition method checks the current status, throws on a
 * mismatch and then stamps UpdatedAt. Cancel is refused once the window is Active or Complete.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand.Engineering;

/// <summary>
/// A track work window: requested, approved or denied, then started and completed.
/// </summary>
public class WorkWindow : BaseEntity, ITenantEntity
{
    public Guid LayoutId { get; private set; }

    public Guid? EdgeId { get; private set; }
    public virtual LayoutGraphEdge? Edge { get; private set; }

    public WorkWindowType WindowType { get; private set; }
    public WorkWindowStatus Status { get; private set; }

    public DateTime PlannedStart { get; private set; }
    public DateTime PlannedEnd { get; private set; }
    public DateTime? ActualStart { get; private set; }
    public DateTime? ActualEnd { get; private set; }

    public Guid? GangId { get; private set; }
    public Guid? RequestedByUserId { get; private set; }
    public Guid? ApprovedByUserId { get; private set; }

    public Guid OrganizationId { get; set; }

    private WorkWindow() { }

    public static WorkWindow Create(
        Guid organizationId,
        Guid layoutId,
        WorkWindowType windowType,
        DateTime plannedStart,
        DateTime plannedEnd,
        Guid? edgeId = null,
        Guid? gangId = null,
        Guid? requestedByUserId = null)
    {
        // Equal times are rejected too, so every window has a positive planned length.
        if (plannedEnd <= plannedStart) throw new ArgumentException("PlannedEnd must be after PlannedStart", nameof(plannedEnd));

        return new WorkWindow
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            EdgeId = edgeId,
            WindowType = windowType,
            Status = WorkWindowStatus.Requested,
            PlannedStart = plannedStart,
            PlannedEnd = plannedEnd,
            GangId = gangId,
            RequestedByUserId = requestedByUserId,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Approve(Guid? approvedByUserId = null)
    {
        if (Status != WorkWindowStatus.Requested)
            throw new InvalidOperationException("Only a requested work window can be approved");
        Status = WorkWindowStatus.Approved;
        ApprovedByUserId = approvedByUserId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deny(Guid? deniedByUserId = null)
    {
        if (Status != WorkWindowStatus.Requested)
            throw new InvalidOperationException("Only a requested work window can be denied");
        Status = WorkWindowStatus.Denied;
        // Denials also store the decider's id in ApprovedByUserId, so that field holds whoever
        // ruled on the request, and Status says which way.
        ApprovedByUserId = deniedByUserId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Start(DateTime? actualStart = null)
    {
        if (Status != WorkWindowStatus.Approved)
            throw new InvalidOperationException("Only an approved work window can be started");
        Status = WorkWindowStatus.Active;
        // A null actualStart means now in UTC; a given time is not checked against the planned
        // times.
        ActualStart = actualStart ?? DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete(DateTime? actualEnd = null)
    {
        if (Status != WorkWindowStatus.Active)
            throw new InvalidOperationException("Only an active work window can be completed");
        Status = WorkWindowStatus.Complete;
        // The end time is not checked against ActualStart.
        ActualEnd = actualEnd ?? DateTime.UtcNow;
        // If no start was recorded, ActualStart takes ActualEnd, which gives a zero-length actual
        // span.
        ActualStart ??= ActualEnd;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Cancel()
    {
        // Requested, Approved, Denied and Cancelled windows can all be cancelled; an already
        // cancelled window only gets a new UpdatedAt.
        if (Status is WorkWindowStatus.Active or WorkWindowStatus.Complete)
            throw new InvalidOperationException("Cannot cancel a started or completed work window");
        Status = WorkWindowStatus.Cancelled;
        UpdatedAt = DateTime.UtcNow;
    }
}
