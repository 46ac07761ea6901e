/*
 * Flattens one rolling stock item's assignment to a layout. It copies the car's mark, number and
 * type beside its status, current block or industry, train position and active waybill. It has no
 * logic.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs;

/// <summary>
/// DTO for layout equipment assignment.
/// </summary>
public class LayoutEquipmentAssignmentDto
{
    public Guid Id { get; set; }
    public Guid LayoutId { get; set; }
    public Guid RollingStockId { get; set; }
    public string? RollingStockReportingMark { get; set; }
    public string? RollingStockRoadNumber { get; set; }
    public string? RollingStockType { get; set; }
    public EquipmentAssignmentStatus Status { get; set; }
    /// <summary>
    /// The block is a string, while the industry is a Guid with its name copied beside it.
    /// </summary>
    public string? CurrentBlockId { get; set; }
    public Guid? CurrentIndustryId { get; set; }
    public string? CurrentIndustryName { get; set; }
    public string? TrainSymbol { get; set; }
    public int? PositionInTrain { get; set; }
    public DateTime? LastMovedAt { get; set; }
    public string? MovementHistory { get; set; }
    public Guid? ActiveWaybillId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
