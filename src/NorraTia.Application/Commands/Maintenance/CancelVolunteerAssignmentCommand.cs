/*
 * Defines the command, validator and handler for cancelling a volunteer assignment. The validator
 * only checks the input's shape. The handler resolves the tenant, then loads the assignment with
 * its membership and user, scoped to that tenant and excluding soft-deleted rows. It calls the
 * entity's Decline with the optional reason, saves, and returns the updated assignment as a DTO.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to cancel a volunteer assignment
/// </summary>
public class CancelVolunteerAssignmentCommand : ICommand<Result<VolunteerAssignmentDto>>
{
    /// <summary>
    /// Must be a non-empty Guid; the validator rejects Guid.Empty.
    /// </summary>
    public Guid AssignmentId { get; init; }
    /// <summary>
    /// Optional; null or empty passes validation, and otherwise it may be at most 500 characters.
    /// </summary>
    public string? Reason { get; init; }
}

/// <summary>
/// Validator for CancelVolunteerAssignmentCommand
/// </summary>
public class CancelVolunteerAssignmentCommandValidator : AbstractValidator<CancelVolunteerAssignmentCommand>
{
    public CancelVolunteerAssignmentCommandValidator()
    {
        RuleFor(x => x.AssignmentId)
            .NotEmpty().WithMessage("Assignment ID is required");

        // The length rule runs only when a reason is given, so a missing reason never produces a
        // length error.
        When(x => !string.IsNullOrEmpty(x.Reason), () =>
        {
            RuleFor(x => x.Reason)
                .MaximumLength(500).WithMessage("Reason must not exceed 500 characters");
        });
    }
}

/// <summary>
/// Handler for CancelVolunteerAssignmentCommand
/// </summary>
public class CancelVolunteerAssignmentCommandHandler : ICommandHandler<CancelVolunteerAssignmentCommand, Result<VolunteerAssignmentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CancelVolunteerAssignmentCommandHandler> _logger;

    public CancelVolunteerAssignmentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CancelVolunteerAssignmentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<VolunteerAssignmentDto>> HandleAsync(
        CancelVolunteerAssignmentCommand command,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // Without a tenant id no lookup is attempted, which keeps the query from running with an
        // empty organization filter.
        if (organizationId == Guid.Empty)
        {
            return Result<VolunteerAssignmentDto>.Failure("No organization context available");
        }

        // Unlike the existence checks in the assignment handler, this query tracks the entity,
        // because Decline changes it and SaveChangesAsync must persist that change.
        // Membership.User is loaded only to fill the volunteer name.
        var assignment = await _context.VolunteerMaintenanceAssignments
            .Include(a => a.Membership)
                .ThenInclude(m => m.User)
            .FirstOrDefaultAsync(a => a.Id == command.AssignmentId && 
                                     a.OrganizationId == organizationId &&
                                     a.DeletedAt == null, cancellationToken);

        // Assignments from another organization or ones already soft-deleted both end here as not
        // found.
        if (assignment == null)
        {
            return Result<VolunteerAssignmentDto>.Failure($"Volunteer assignment {command.AssignmentId} not found");
        }

        // The cancellation is recorded through the entity's Decline method with the given reason;
        // the status it ends in comes from that method and is reported through Status.ToString().
        assignment.Decline(command.Reason);
        await _context.SaveChangesAsync(cancellationToken);

        // The DTO is built after saving, so Status and UpdatedAt show the entity's state after
        // Decline.
        var dto = new VolunteerAssignmentDto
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

        _logger.LogInformation("Cancelled volunteer assignment {AssignmentId} in organization {OrganizationId}", 
            command.AssignmentId, organizationId);
        return Result<VolunteerAssignmentDto>.Success(dto);
    }
}
