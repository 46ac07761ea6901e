/*
 * Models a colored, optionally labeled pin placed on a layout and tied to one anchor: a node, an
 * edge or a cell. Create checks the tenant, layout and anchor ids before building the entity.
 * Refresh edits color and text only while the pin is unlocked, and SetLocked toggles that guard.
 * Every mutation stamps UpdatedAt.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class OperatorPin : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }

    public Guid? AnchorNodeId { get; private set; }
    public Guid? AnchorEdgeId { get; private set; }
    public Guid? CellId { get; private set; }

    public OperatorPinColor Color { get; private set; }
    public string? Text { get; private set; }
    public bool IsLocked { get; private set; }

    private OperatorPin() { }

    public static OperatorPin Create(
        Guid organizationId,
        Guid layoutId,
        OperatorPinColor color,
        Guid? anchorNodeId = null,
        Guid? anchorEdgeId = null,
        Guid? cellId = null,
        string? text = null)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (layoutId == Guid.Empty)
            throw new ArgumentException("LayoutId is required.", nameof(layoutId));
        // Guid.Empty counts as unset, the same as null. So node set, edge null and cell Guid.Empty
        // counts 1 and passes, while two real ids (count 2) or none (count 0) throw.
        if (new[] { anchorNodeId, anchorEdgeId, cellId }.Count(a => a is not null && a != Guid.Empty) != 1)
            throw new ArgumentException("Exactly one anchor (AnchorNodeId, AnchorEdgeId, or CellId) must be set (ADR-0207).");

        return new OperatorPin
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            AnchorNodeId = anchorNodeId,
            AnchorEdgeId = anchorEdgeId,
            CellId = cellId,
            Color = color,
            Text = text,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Refresh(OperatorPinColor color, string? text)
    {
        if (IsLocked)
            throw new InvalidOperationException("A locked pin must be unlocked before editing.");

        Color = color;
        Text = text;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Has no lock check, because it is the only member that changes IsLocked and so the only way
    /// to unlock a pin before a later Refresh.
    /// </summary>
    public void SetLocked(bool isLocked)
    {
        IsLocked = isLocked;
        UpdatedAt = DateTime.UtcNow;
    }
}
