using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs.AssetManagement;

/// <summary>
/// Asset-detail projection of an equipment assignment, including the resolved
/// layout name so the UI does not need to make a second <see
/// cref="NorraTia.Application.Interfaces.AssetManagement.ILayoutService"/>
/// round-trip to render the "Currently on" badges. Carries the assignment ID
/// so the eject action can target the specific placement.
/// </summary>
public sealed class AssetDetailLayoutAssignmentDto
{
    /// <summary>
    /// A car can hold more than one assignment, and this ID picks the one placement to eject.
    /// </summary>
    public Guid AssignmentId { get; set; }
    public Guid RollingStockId { get; set; }
    public Guid LayoutId { get; set; }
    public string LayoutName { get; set; } = string.Empty;
    public EquipmentAssignmentStatus Status { get; set; }
    public string? CurrentBlockId { get; set; }
    public string? SpottedTrackName { get; set; }
    public DateTime AssignedAt { get; set; }
    public DateTime? LastMovedAt { get; set; }
    public string? DccAddress { get; set; }
}
