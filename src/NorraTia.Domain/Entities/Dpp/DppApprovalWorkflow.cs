using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Defines an approval workflow for DPP content.
/// Workflows determine who needs to approve social content before publishing.
/// </summary>
public class DppApprovalWorkflow : BaseEntity
{
    public Guid OrganizationId { get; private set; }

    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public bool IsDefault { get; private set; }
    public bool IsActive { get; private set; } = true;

    /// <summary>Minimum number of approvals required.</summary>
    public int RequiredApprovals { get; private set; } = 1;

    /// <summary>If true, ALL listed approvers must approve. If false, any one approver suffices.</summary>
    public bool RequireAllApprovers { get; private set; }

    public bool AutoApproveForRoles { get; private set; }
    public string? AutoApproveRoles { get; private set; }

    public int? ApprovalTimeoutHours { get; private set; }
    public DppApprovalTimeoutAction TimeoutAction { get; private set; }

    /// <summary>Comma-separated list of user IDs who can approve.</summary>
    public string? ApproverUserIds { get; private set; }

    /// <summary>Comma-separated list of role names that can approve.</summary>
    public string? ApproverRoles { get; private set; }

    /// <summary>Platform flags this workflow applies to. Null = same workflow for all platforms.</summary>
    public int? AppliesTo { get; private set; }

    public bool NotifyOnSubmission { get; private set; } = true;
    public bool NotifyOnApproval { get; private set; } = true;
    public bool NotifyOnRejection { get; private set; } = true;

    private DppApprovalWorkflow() { }

    /// <summary>
    /// Name and requiredApprovals are stored without checks; an empty name or zero approvals is
    /// accepted.
    /// </summary>
    public static DppApprovalWorkflow Create(Guid organizationId, string name, int requiredApprovals = 1)
    {
        return new DppApprovalWorkflow
        {
            Id = Guid.NewGuid(),
            PublicId = Guid.NewGuid().ToString("N")[..12],
            OrganizationId = organizationId,
            Name = name,
            RequiredApprovals = requiredApprovals,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Null arguments leave fields unchanged, so this cannot clear Description; SetApprovers-style
    /// setters must be used for that.
    /// </summary>
    public void Update(string? name = null, string? description = null, int? requiredApprovals = null, bool? requireAllApprovers = null)
    {
        if (name != null) Name = name;
        if (description != null) Description = description;
        if (requiredApprovals.HasValue) RequiredApprovals = requiredApprovals.Value;
        if (requireAllApprovers.HasValue) RequireAllApprovers = requireAllApprovers.Value;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites both lists, including with null; entries are not checked until read back through
    /// the list getters.
    /// </summary>
    public void SetApprovers(string? userIds, string? roles)
    {
        ApproverUserIds = userIds;
        ApproverRoles = roles;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetAutoApprove(bool enabled, string? roles)
    {
        AutoApproveForRoles = enabled;
        AutoApproveRoles = roles;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Null hours with any action stores that action, but no request gets an expiry when hours is
    /// null.
    /// </summary>
    public void SetTimeout(int? hours, DppApprovalTimeoutAction action)
    {
        ApprovalTimeoutHours = hours;
        TimeoutAction = action;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetNotifications(bool onSubmission, bool onApproval, bool onRejection)
    {
        NotifyOnSubmission = onSubmission;
        NotifyOnApproval = onApproval;
        NotifyOnRejection = onRejection;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPlatforms(int? platformFlags)
    {
        AppliesTo = platformFlags;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Does not clear other workflows; keeping a single default per organization is left to the
    /// caller.
    /// </summary>
    public void SetAsDefault()
    {
        IsDefault = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearDefault()
    {
        IsDefault = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate() { IsActive = true; UpdatedAt = DateTime.UtcNow; }
    public void Deactivate() { IsActive = false; UpdatedAt = DateTime.UtcNow; }

    /// <summary>Gets the list of approver user IDs</summary>
    public List<Guid> GetApproverUserIdList()
    {
        // Null or empty gives an empty list rather than throwing.
        if (string.IsNullOrEmpty(ApproverUserIds)) return new List<Guid>();
        // Entries are trimmed; ones that do not parse are dropped, and so is an explicit all-zero
        // Guid. "a, ,<guid>" yields just the one id.
        return ApproverUserIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => Guid.TryParse(s.Trim(), out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToList();
    }

    /// <summary>Gets the list of approver role names</summary>
    public List<string> GetApproverRoleList()
    {
        if (string.IsNullOrEmpty(ApproverRoles)) return new List<string>();
        // Whitespace-only entries survive as empty strings after Trim, since RemoveEmptyEntries
        // runs before trimming.
        return ApproverRoles.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .ToList();
    }

    /// <summary>Checks if this workflow applies to a specific platform</summary>
    public bool AppliesToPlatform(DppPlatform platform)
    {
        // If AppliesTo is null, apply to all platforms
        if (!AppliesTo.HasValue) return true;
        // Bit test: with AppliesTo 5 (bits 1 and 4), a platform of value 4 matches and 2 does not.
        // A platform value of 0 never matches.
        return (AppliesTo.Value & (int)platform) != 0;
    }
}
