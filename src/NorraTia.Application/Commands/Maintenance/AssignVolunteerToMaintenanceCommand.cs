using FluentValidation;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to assign a volunteer to a maintenance record
/// </summary>
public record AssignVolunteerToMaintenanceCommand : ICommand<Result<VolunteerAssignmentDto>>
{
    /// <summary>
    /// Maintenance record ID
    /// </summary>
    public Guid MaintenanceRecordId { get; init; }

    /// <summary>
    /// Membership ID of the volunteer
    /// </summary>
    public Guid MembershipId { get; init; }

    /// <summary>
    /// Role description for this assignment
    /// </summary>
    public string Role { get; init; } = string.Empty;

    /// <summary>
    /// Optional notes about the assignment
    /// </summary>
    public string? Notes { get; init; }
}

/// <summary>
/// Validator for AssignVolunteerToMaintenanceCommand
/// </summary>
public class AssignVolunteerToMaintenanceCommandValidator : AbstractValidator<AssignVolunteerToMaintenanceCommand>
{
    public AssignVolunteerToMaintenanceCommandValidator()
    {
        RuleFor(x => x.MaintenanceRecordId)
            .NotEmpty().WithMessage("Maintenance record ID is required");

        RuleFor(x => x.MembershipId)
            .NotEmpty().WithMessage("Membership ID is required");

        // NotEmpty also rejects null and whitespace-only roles. The length limit is 200
        // characters.
        RuleFor(x => x.Role)
            .NotEmpty().WithMessage("Role is required")
            .MaximumLength(200).WithMessage("Role must not exceed 200 characters");

        // The When clause skips the length check for null or empty notes, so both are allowed. The
        // limit is 1000 characters.
        RuleFor(x => x.Notes)
            .MaximumLength(1000).WithMessage("Notes must not exceed 1000 characters")
            .When(x => !string.IsNullOrEmpty(x.Notes));
    }
}
