/*
 * Creates a layout equipment assignment for the current tenant and returns a result object instead
 * of throwing. The tenant id comes from the tenant service, and both the layout and the rolling
 * stock must belong to that tenant. No undeleted assignment may already link the same layout and
 * rolling stock. The new assignment is then built, optionally spotted at an industry or placed on
 * a block, and added and saved in one SaveChanges call. Any exception is logged and turned into a
 * generic failure message.
 */
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.EquipmentAssignments;

public class AssignEquipmentCommandHandler : ICommandHandler<AssignEquipmentCommand, AssignEquipmentResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<AssignEquipmentCommandHandler> _logger;

    public AssignEquipmentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<AssignEquipmentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<AssignEquipmentResult> HandleAsync(AssignEquipmentCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // The tenant comes from the service rather than from command.OrganizationId, so every
            // lookup below filters on this value.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new AssignEquipmentResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Filtering on the tenant makes a layout from another organization look the same as a
            // missing one.
            var layout = await _context.Layouts
                .FirstOrDefaultAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value, cancellationToken);
            if (layout == null)
            {
                return new AssignEquipmentResult { Success = false, ErrorMessage = "Layout not found" };
            }

            var rollingStock = await _context.RollingStocks
                .FirstOrDefaultAsync(r => r.Id == command.RollingStockId && r.OrganizationId == tenantId.Value, cancellationToken);
            if (rollingStock == null)
            {
                return new AssignEquipmentResult { Success = false, ErrorMessage = "Rolling stock not found" };
            }

            // Only rows with DeletedAt null count, so a soft-deleted assignment for the same
            // layout and stock does not block a new one.
            var existingAssignment = await _context.LayoutEquipmentAssignments
                .FirstOrDefaultAsync(a =>
                    a.LayoutId == command.LayoutId &&
                    a.RollingStockId == command.RollingStockId &&
                    a.OrganizationId == tenantId.Value &&
                    a.DeletedAt == null, cancellationToken);

            if (existingAssignment != null)
            {
                return new AssignEquipmentResult
                {
                    Success = false,
                    ErrorMessage = "This equipment is already assigned to this layout"
                };
            }

            var assignment = LayoutEquipmentAssignment.Create(
                command.LayoutId,
                tenantId.Value,
                command.RollingStockId,
                command.InitialStatus);

            // Industry takes priority over block: if both InitialIndustryId and InitialBlockId are
            // set, only SpotAtIndustry runs. An empty block id is treated like null, and then
            // neither method is called.
            if (command.InitialIndustryId.HasValue)
            {
                assignment.SpotAtIndustry(command.InitialIndustryId.Value, command.InitialTrackName);
            }
            else if (!string.IsNullOrEmpty(command.InitialBlockId))
            {
                assignment.PlaceOnBlock(command.InitialBlockId, command.InitialTrackName);
            }

            await _context.LayoutEquipmentAssignments.AddAsync(assignment, cancellationToken);
            // Nothing is persisted until this call, and a failure here lands in the catch block
            // below.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Assigned equipment {RollingStockId} to layout {LayoutId}",
                command.RollingStockId,
                command.LayoutId);

            return new AssignEquipmentResult
            {
                Success = true,
                Id = assignment.Id
            };
        }
        catch (Exception ex)
        {
            // Exception details go only to the log, while the caller gets a fixed message.
            _logger.LogError(ex, "Error assigning equipment {RollingStockId} to layout {LayoutId}", command.RollingStockId, command.LayoutId);
            return new AssignEquipmentResult
            {
                Success = false,
                ErrorMessage = "An error occurred while assigning equipment"
            };
        }
    }
}
