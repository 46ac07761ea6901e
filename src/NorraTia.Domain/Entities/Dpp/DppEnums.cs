/*
 * Enumerates approval actions, approval statuses and timeout outcomes, each member numbered by its
 * position from 0.
 */
namespace NorraTia.Domain.Entities.Dpp
{
    public enum DppApprovalActionType
    {
        Approve,
        Reject,
        RequestChanges,
        Cancel,
        Comment,
        Approved,
        Rejected
    }

    public enum DppApprovalStatus
    {
        Pending,
        Approved,
        Rejected,
        ChangesRequested,
        Cancelled,
        Expired,
        Escalated
    }

    public enum DppApprovalTimeoutAction
    {
        None,
        AutoApprove,
        AutoReject,
        Escalate,
        Expire
    }
}
