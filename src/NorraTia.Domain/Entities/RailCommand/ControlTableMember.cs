using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// One graph element being controlled from a control table. The controlling entity
/// (block / route / turnout), its level (graph-distance from the anchor — 0 = direct,
/// 1 = +1, 2 = +2 …), and its base member (the next-closer controller). Members are
/// persisted, so the control chain survives restart. (plan docs/defects/10)
/// </summary>
public class ControlTableMember : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid ControlTableId { get; private set; }

    /// <summary>A controlled block / signal / turnout node (set for node members).</summary>
    public Guid? GraphNodeId { get; private set; }

    /// <summary>A controlled route — a multi-switch path (set for route members).</summary>
    public Guid? RouteId { get; private set; }

    public ControlTableMemberRole Role { get; private set; }

    /// <summary>Graph-distance from the table's anchor. Null = unresolved (e.g. a
    /// route spanning both sides of the anchor until levels are assigned).</summary>
    public int? LevelIndex { get; private set; }

    /// <summary>The next-closer member this one is controlled through (one step
    /// back toward — or beyond — the anchor).</summary>
    public Guid? BaseMemberId { get; private set; }

    private ControlTableMember() { }

    public static ControlTableMember CreateForNode(
        Guid organizationId, Guid controlTableId, Guid graphNodeId, ControlTableMemberRole role)
    {
        // Both factories share this guard, so a member never exists without an owning tenant and
        // table.
        ValidateCommon(organizationId, controlTableId);
        // A node member sets only GraphNodeId and leaves RouteId null; the two factories are the
        // only way to pick which reference a member carries.
        if (graphNodeId == Guid.Empty) throw new ArgumentException("GraphNodeId is required.", nameof(graphNodeId));
        return new ControlTableMember
        {
            OrganizationId = organizationId,
            ControlTableId = controlTableId,
            GraphNodeId = graphNodeId,
            Role = role,
            CreatedAt = DateTime.UtcNow,
        };
    }

    public static ControlTableMember CreateForRoute(
        Guid organizationId, Guid controlTableId, Guid routeId, ControlTableMemberRole role)
    {
        ValidateCommon(organizationId, controlTableId);
        // A route member sets only RouteId, so exactly one of GraphNodeId or RouteId is non-null
        // on any member built here.
        if (routeId == Guid.Empty) throw new ArgumentException("RouteId is required.", nameof(routeId));
        return new ControlTableMember
        {
            OrganizationId = organizationId,
            ControlTableId = controlTableId,
            RouteId = routeId,
            Role = role,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>Set the computed level and base link.</summary>
    public void SetLevel(int? levelIndex, Guid? baseMemberId)
    {
        // Null passes and marks the level as unresolved; only a concrete negative value is
        // rejected, so 0 (direct) is valid.
        if (levelIndex is < 0)
            throw new ArgumentException("LevelIndex must be non-negative.", nameof(levelIndex));
        // The null check keeps a null base from matching a null Id; only a direct self-link is
        // caught, and longer cycles through other members are not checked here.
        if (baseMemberId == Id && baseMemberId is not null)
            throw new ArgumentException("A member cannot be its own base.", nameof(baseMemberId));
        // Level and base are always written together, so clearing the level also clears the base
        // unless the caller passes it back.
        LevelIndex = levelIndex;
        BaseMemberId = baseMemberId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Shared by both factories so tenant and table checks stay identical for node and route
    /// members.
    /// </summary>
    private static void ValidateCommon(Guid organizationId, Guid controlTableId)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (controlTableId == Guid.Empty) throw new ArgumentException("ControlTableId is required.", nameof(controlTableId));
    }
}
