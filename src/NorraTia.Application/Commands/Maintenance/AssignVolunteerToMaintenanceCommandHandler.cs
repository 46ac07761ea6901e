/*
 * Creates a volunteer assignment linking an organization membership to a maintenance record in the
 * current tenant. The handler first reads the tenant id, then makes three read-only checks: the
 * record exists, the membership exists, and there is no active duplicate. Only after all three
 * pass does it add the entity and save. Every failure returns a Result failure before anything is
 * written. The reply DTO combines the new entity's values with the user name taken from the loaded
 * membership.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Handler for AssignVolunteerToMaintenanceCommand
/// </summary>
public class AssignVolunteerToMaintenanceCommandHandler : ICommandHandler<AssignVolunteerToMaintenanceCommand, Result<VolunteerAssignmentDto>>
{
    /// <summary>
    /// Database context used for both the read checks and the insert; the handler saves through it
    /// once.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<AssignVolunteerToMaintenanceCommandHandler> _logger;

    public AssignVolunteerToMaintenanceCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<AssignVolunteerToMaintenanceCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<VolunteerAssignmentDto>> HandleAsync(
        AssignVolunteerToMaintenanceCommand command,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty means no tenant is resolved, so the handler stops here rather than querying
        // with an empty organization filter.
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
        {
            return Result<VolunteerAssignmentDto>.Failure("No organization context available");
        }

        // Verify maintenance record exists and belongs to organization
        var recordExists = await _context.MaintenanceRecords
            .AnyAsync(m => m.Id == command.MaintenanceRecordId && 
                         m.OrganizationId == organizationId &&
                         m.DeletedAt == null, cancellationToken);

        // Soft-deleted records (DeletedAt set) and records from other organizations are reported
        // the same as missing ones.
        if (!recordExists)
        {
            return Result<VolunteerAssignmentDto>.Failure($"Maintenance record {command.MaintenanceRecordId} not found");
        }

        // Verify membership exists and belongs to organization
        var membership = await _context.OrganizationMemberships
            .AsNoTracking()
            .Include(m => m.User)
            .FirstOrDefaultAsync(m => m.Id == command.MembershipId && 
                                     m.OrganizationId == organizationId &&
                                     m.DeletedAt == null, cancellationToken);

        // The membership is loaded without tracking because it is only read, for the volunteer
        // name in the DTO; User is included for that name.
        if (membership == null)
        {
            return Result<VolunteerAssignmentDto>.Failure($"Organization membership {command.MembershipId} not found");
        }

        // Check if volunteer is already assigned to this maintenance record
        var existingAssignment = await _context.VolunteerMaintenanceAssignments
            .AnyAsync(a => a.MaintenanceRecordId == command.MaintenanceRecordId &&
                         a.MembershipId == command.MembershipId &&
                         a.DeletedAt == null, cancellationToken);

        // The duplicate check is not filtered by organization, but both ids have already been
        // confirmed to belong to this organization above. Soft-deleted assignments do not count,
        // so a volunteer can be assigned again after one is deleted.
        if (existingAssignment)
        {
            return Result<VolunteerAssignmentDto>.Failure("This volunteer is already assigned to this maintenance record");
        }

        // The assigned date is the server's current UTC time, not a value from the command.
        var assignment = VolunteerMaintenanceAssignment.Create(
            organizationId: organizationId,
            maintenanceRecordId: command.MaintenanceRecordId,
            membershipId: command.MembershipId,
            role: command.Role,
            assignedDate: DateTime.UtcNow,
            notes: command.Notes);

        _context.VolunteerMaintenanceAssignments.Add(assignment);
        // Nothing is written until every check has passed; this single save persists the new
        // assignment.
        await _context.SaveChangesAsync(cancellationToken);

        // Status, HoursWorked and the timestamps are read from the entity as Create set them, not
        // from the command. VolunteerName becomes "Unknown" when the membership has no loaded
        // user.
        var dto = new VolunteerAssignmentDto
        {
            Id = assignment.Id,
            OrganizationId = assignment.OrganizationId,
            MaintenanceRecordId = assignment.MaintenanceRecordId,
            MembershipId = assignment.MembershipId,
            VolunteerName = membership.User?.UserName ?? "Unknown",
            Role = assignment.Role,
            AssignedDate = assignment.AssignedDate,
            HoursWorked = assignment.HoursWorked,
            Notes = assignment.Notes,
            Status = assignment.Status.ToString(),
            CreatedAt = assignment.CreatedAt,
            UpdatedAt = assignment.UpdatedAt
        };

        _logger.LogInformation("Assigned volunteer {MembershipId} to maintenance record {RecordId} in organization {OrganizationId}", 
            command.MembershipId, command.MaintenanceRecordId, organizationId);
        return Result<VolunteerAssignmentDto>.Success(dto);
    }
}
