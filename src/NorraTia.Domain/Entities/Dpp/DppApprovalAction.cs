/*
 * Stores one step a user takes on an approval request. Its values are fixed in Create, since every
 * setter is private.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Records an individual action within a DPP approval workflow.
/// </summary>
public class DppApprovalAction : BaseEntity
{
    public Guid ApprovalRequestId { get; private set; }
    public Guid UserId { get; private set; }

    public DppApprovalActionType ActionType { get; private set; }
    public string? Comment { get; private set; }
    public DateTime ActionedAt { get; private set; }

    private DppApprovalAction() { }

    public static DppApprovalAction Create(
        Guid approvalRequestId,
        Guid userId,
        DppApprovalActionType actionType,
        string? comment = null)
    {
        // PublicId is the first 12 of the 32 hex digits of a second, separate GUID, so it does not
        // derive from Id. Each timestamp reads the clock on its own and can differ by ticks.
        return new DppApprovalAction
        {
            Id = Guid.NewGuid(),
            PublicId = Guid.NewGuid().ToString("N")[..12],
            ApprovalRequestId = approvalRequestId,
            UserId = userId,
            ActionType = actionType,
            Comment = comment,
            ActionedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }
}
