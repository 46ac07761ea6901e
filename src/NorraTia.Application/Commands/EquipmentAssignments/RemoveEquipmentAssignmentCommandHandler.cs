/*
 * Soft-deletes one layout equipment assignment for the current tenant, and refuses while the
 * assigned rolling stock still holds a throttle. HandleAsync takes the tenant from ITenantService
 * and loads the live assignment scoped to that tenant. It then queries throttle sessions by the
 * assignment's RollingStockId, and only after that stamps DeletedAt and DeletedBy and saves. Every
 * failure, including a thrown exception, comes back as a result with Success false and a message
 * rather than as an exception.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.EquipmentAssignments;

public class RemoveEquipmentAssignmentCommandHandler : ICommandHandler<RemoveEquipmentAssignmentCommand, RemoveEquipmentAssignmentResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    /// <summary>
    /// This service only supplies the DeletedBy value. It plays no part in the lookup or the
    /// checks.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<RemoveEquipmentAssignmentCommandHandler> _logger;

    public RemoveEquipmentAssignmentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<RemoveEquipmentAssignmentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<RemoveEquipmentAssignmentResult> HandleAsync(RemoveEquipmentAssignmentCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant nothing is queried, so the command's AssignmentId alone is never
            // enough to reach a row.
            if (!tenantId.HasValue)
            {
                return new RemoveEquipmentAssignmentResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            var assignment = await _context.LayoutEquipmentAssignments
                .FirstOrDefaultAsync(a =>
                    a.Id == command.AssignmentId &&
                    a.OrganizationId == tenantId.Value &&
                    a.DeletedAt == null, cancellationToken);

            // A null here covers three cases alike: no such id, a row in another organization, or
            // a row already soft-deleted. A second remove of the same id therefore fails with this
            // message.
            if (assignment == null)
            {
                return new RemoveEquipmentAssignmentResult
                {
                    Success = false,
                    ErrorMessage = "Equipment assignment not found"
                };
            }

            // Any non-deleted throttle session with an acquired time for this rolling stock blocks
            // removal, on any layout in the organization.
            var hasActiveSession = await _context.ThrottleSessions
                .AnyAsync(s =>
                    s.RollingStockId == assignment.RollingStockId &&
                    s.OrganizationId == tenantId.Value &&
                    s.DeletedAt == null &&
                    s.ThrottleAcquiredAt != null, cancellationToken);

            if (hasActiveSession)
            {
                return new RemoveEquipmentAssignmentResult
                {
                    Success = false,
                    ErrorMessage = "Cannot remove this assignment while the asset has an active throttle session. Release the throttle first."
                };
            }

            // This is a soft delete: the row stays, and every lookup in these handlers filters on
            // DeletedAt.
            assignment.DeletedAt = DateTime.UtcNow;
            // The current user's id is stored as a string.
            assignment.DeletedBy = _currentUserService.UserId.ToString();

            // Saving writes the DeletedAt and DeletedBy values set above on the loaded assignment.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Removed equipment assignment {AssignmentId}", command.AssignmentId);

            return new RemoveEquipmentAssignmentResult { Success = true };
        }
        catch (Exception ex)
        {
            // The caller gets only the generic message, while the exception detail goes to the
            // log, keyed by the requested assignment id.
            _logger.LogError(ex, "Error removing equipment assignment {AssignmentId}", command.AssignmentId);
            return new RemoveEquipmentAssignmentResult
            {
                Success = false,
                ErrorMessage = "An error occurred while removing equipment assignment"
            };
        }
    }
}
