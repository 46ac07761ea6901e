/*
 * Validates and applies edits to a volunteer's maintenance assignment, then returns it as a DTO.
 * The validator requires a non-empty assignment ID, a role of 1 to 200 characters, and hours of
 * zero or more when hours are supplied. The handler reads the current tenant and loads the
 * assignment with its membership and that membership's user, limited to the tenant's organization
 * and excluding soft-deleted rows. It then passes role, notes and hours to the entity, saves, and
 * builds the DTO inline. Failures come back as a Result rather than an exception, and all of them
 * occur before any save.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Update a volunteer assignment.
/// </summary>
public class UpdateVolunteerAssignmentCommand : ICommand<Result<VolunteerAssignmentDto>>
{
    /// <summary>
    /// Assignment ID
    /// </summary>
    public Guid AssignmentId { get; init; }

    /// <summary>
    /// Role for this assignment
    /// </summary>
    public string Role { get; init; } = string.Empty;

    /// <summary>
    /// Additional notes
    /// </summary>
    public string? Notes { get; init; }

    /// <summary>
    /// Actual hours worked
    /// </summary>
    public decimal? HoursWorked { get; init; }
}

/// <summary>
/// Validator for UpdateVolunteerAssignmentCommand.
/// </summary>
public class UpdateVolunteerAssignmentCommandValidator : AbstractValidator<UpdateVolunteerAssignmentCommand>
{
    public UpdateVolunteerAssignmentCommandValidator()
    {
        // Guid.Empty counts as empty, so a default ID is rejected.
        RuleFor(x => x.AssignmentId)
            .NotEmpty().WithMessage("Assignment ID is required");

        // NotEmpty also rejects a role of only whitespace. A 200-character role passes, and a
        // 201-character role fails.
        RuleFor(x => x.Role)
            .NotEmpty().WithMessage("Role is required")
            .MaximumLength(200).WithMessage("Role must not exceed 200 characters");

        // The When condition skips this rule when hours are null, so leaving hours out is allowed.
        // A value of 0 passes and -0.5 fails.
        RuleFor(x => x.HoursWorked)
            .GreaterThanOrEqualTo(0).WithMessage("Hours worked must be non-negative")
            .When(x => x.HoursWorked.HasValue);
    }
}

/// <summary>
/// Handler for updating volunteer assignments.
/// </summary>
public class UpdateVolunteerAssignmentCommandHandler : ICommandHandler<UpdateVolunteerAssignmentCommand, Result<VolunteerAssignmentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateVolunteerAssignmentCommandHandler> _logger;

    public UpdateVolunteerAssignmentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateVolunteerAssignmentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<VolunteerAssignmentDto>> HandleAsync(
        UpdateVolunteerAssignmentCommand command,
        CancellationToken cancellationToken = default)
    {
        // Tenant isolation check
        var organizationId = _tenantService.GetCurrentTenantId();
        // Without a tenant the handler stops before querying, so the organization filter below
        // never runs with an empty ID.
        if (organizationId == Guid.Empty)
        {
            return Result<VolunteerAssignmentDto>.Failure(
                "No organization context available");
        }

        // The membership and its user are loaded so the volunteer name can be filled in the DTO.
        // An assignment in another organization, or one that is soft-deleted, is reported as not
        // found, the same as an unknown ID.
        var assignment = await _context.VolunteerMaintenanceAssignments
            .Include(a => a.Membership)
                .ThenInclude(m => m!.User)
            .FirstOrDefaultAsync(a =>
                a.Id == command.AssignmentId &&
                a.OrganizationId == organizationId &&
                a.DeletedAt == null,
                cancellationToken);

        if (assignment == null)
        {
            return Result<VolunteerAssignmentDto>.Failure(
                $"Volunteer assignment {command.AssignmentId} not found");
        }

        // Null notes or hours are passed on unchanged. Whether they clear the stored values is
        // decided by UpdateDetails.
        assignment.UpdateDetails(command.Role, command.Notes, command.HoursWorked);

        await _context.SaveChangesAsync(cancellationToken);

        // The DTO is built from the entity after saving. VolunteerName becomes "Unknown" when the
        // membership, its user or the user name is null. Status is sent as the enum member's name.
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

        // Only the identifiers are logged, not the new role, notes or hours.
        _logger.LogInformation(
            "Updated volunteer assignment {AssignmentId} in organization {OrganizationId}",
            command.AssignmentId,
            organizationId);

        return Result<VolunteerAssignmentDto>.Success(dto);
    }
}
