/*
 * Holds the request to place one rolling-stock item on a layout, with its starting status and an
 * optional block, industry or track. It also holds the result, which reports success, the new
 * assignment's id or an error message.
 */
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.EquipmentAssignments;

/// <summary>
/// Assigns equipment to a layout
/// </summary>
public class AssignEquipmentCommand : ICommand<AssignEquipmentResult>
{
    /// <summary>
    /// AssignEquipmentCommandHandler scopes by the current tenant from ITenantService and never
    /// reads this value.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public Guid RollingStockId { get; set; }
    public EquipmentAssignmentStatus InitialStatus { get; set; }
    public string? InitialBlockId { get; set; }
    public Guid? InitialIndustryId { get; set; }
    public string? InitialTrackName { get; set; }
}

public class AssignEquipmentResult
{
    public bool Success { get; set; }
    /// <summary>
    /// This stays Guid.Empty whenever Success is false.
    /// </summary>
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}
