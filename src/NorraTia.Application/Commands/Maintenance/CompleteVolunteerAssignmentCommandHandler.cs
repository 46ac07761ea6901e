/*
 * Completes a volunteer maintenance assignment within the current tenant. It loads the assignment
 * together with its membership and user, calls the entity's Complete with the command's hours and
 * notes, saves, and returns a DTO read back from the entity. An empty tenant id, or an assignment
 * that is missing, belongs to another organization or is soft-deleted, returns a failure Result
 * before anything is changed.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Handler for marking volunteer participation as complete with hours logged
/// </summary>
public class CompleteVolunteerAssignmentCommandHandler : ICommandHandler<CompleteVolunteerAssignmentCommand, Result<VolunteerAssignmentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CompleteVolunteerAssignmentCommandHandler> _logger;

    public CompleteVolunteerAssignmentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CompleteVolunteerAssignmentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<VolunteerAssignmentDto>> HandleAsync(CompleteVolunteerAssignmentCommand command, CancellationToken cancellationToken = default)
    {
        // An empty Guid means no tenant is resolved, and every query below is scoped by this id.
        var organizationId = _tenantService.GetCurrentTenantId();
        
        if (organizationId == Guid.Empty)
        {
            return Result<VolunteerAssignmentDto>.Failure("No organization context available");
        }

        // Membership and User are eagerly loaded so the DTO can show a volunteer name without
        // another query.
        var assignment = await _context.VolunteerMaintenanceAssignments
            .Include(a => a.Membership)
                .ThenInclude(m => m!.User)
            .FirstOrDefaultAsync(a => a.Id == command.AssignmentId 
                && a.OrganizationId == organizationId
                && a.DeletedAt == null, cancellationToken);

        // A soft-deleted record or another organization's record gives the same not-found message
        // as a missing id.
        if (assignment == null)
        {
            return Result<VolunteerAssignmentDto>.Failure($"Volunteer assignment {command.AssignmentId} not found");
        }

        // Complete runs before the save, so any change it makes to the entity is part of this
        // save.
        assignment.Complete(command.HoursWorked, command.Notes);
        await _context.SaveChangesAsync(cancellationToken);

        // The DTO is built after the save, so it reflects the entity as it stands once the save
        // has completed.
        var assignmentDto = new VolunteerAssignmentDto
        {
            Id = assignment.Id,
            OrganizationId = assignment.OrganizationId,
            MaintenanceRecordId = assignment.MaintenanceRecordId,
            MembershipId = assignment.MembershipId,
            VolunteerName = assignment.Membership?.User?.UserName ?? "Unknown",
            Role = assignment.Role,
            AssignedDate = assignment.AssignedDate,
            HoursWorked = assignment.HoursWorked,
            Notes = assignment.Notes,
            Status = assignment.Status.ToString(),
            CreatedAt = assignment.CreatedAt,
            UpdatedAt = assignment.UpdatedAt
        };

        // The hours logged are the ones the command supplied, not a value read back from the
        // entity.
        _logger.LogInformation(
            "Completed volunteer assignment {AssignmentId} with {Hours} hours in organization {OrganizationId}",
            command.AssignmentId, command.HoursWorked, organizationId);

        return Result<VolunteerAssignmentDto>.Success(assignmentDto);
    }
}
