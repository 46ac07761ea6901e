/*
 * Removes a volunteer from a maintenance task by soft-deleting the assignment row for the current
 * organization. The validator requires a non-empty AssignmentId. The handler checks the tenant and
 * finds a not-yet-deleted assignment with that Id in the organization. It then sets DeletedAt,
 * saves, and returns a plain Result with no payload.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to remove a volunteer from a maintenance task.
/// </summary>
public class RemoveVolunteerAssignmentCommand : ICommand<Result>
{
    public Guid AssignmentId { get; init; }
}

/// <summary>
/// Validator for RemoveVolunteerAssignmentCommand.
/// </summary>
public class RemoveVolunteerAssignmentCommandValidator : AbstractValidator<RemoveVolunteerAssignmentCommand>
{
    public RemoveVolunteerAssignmentCommandValidator()
    {
        RuleFor(x => x.AssignmentId)
            .NotEmpty()
            .WithMessage("Assignment ID is required");
    }
}

/// <summary>
/// Handler for RemoveVolunteerAssignmentCommand.
/// </summary>
public class RemoveVolunteerAssignmentCommandHandler : ICommandHandler<RemoveVolunteerAssignmentCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<RemoveVolunteerAssignmentCommandHandler> _logger;

    public RemoveVolunteerAssignmentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<RemoveVolunteerAssignmentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result> HandleAsync(RemoveVolunteerAssignmentCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        // With no organization, the lookup is skipped and a failure is returned instead of running
        // the query.
        if (organizationId == Guid.Empty)
        {
            return Result.Failure("No organization context available");
        }

        // An assignment that already carries a DeletedAt, or that belongs to another organization,
        // is treated as not found.
        var assignment = await _context.VolunteerMaintenanceAssignments
            .FirstOrDefaultAsync(a => a.Id == command.AssignmentId && a.OrganizationId == organizationId && a.DeletedAt == null, cancellationToken);

        if (assignment == null)
        {
            return Result.Failure($"Volunteer assignment {command.AssignmentId} not found");
        }

        // The row stays in the table and only DeletedAt is set, so queries that filter on
        // DeletedAt == null, like the one above, stop seeing it.
        assignment.DeletedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Removed volunteer assignment {AssignmentId} in organization {OrganizationId}",
            command.AssignmentId, organizationId);

        return Result.Success();
    }
}
