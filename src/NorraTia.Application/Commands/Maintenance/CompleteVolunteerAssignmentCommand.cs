/*
 * Defines the input for completing a volunteer assignment and its FluentValidation rules. The
 * rules require an assignment id and reject negative hours.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

public class CompleteVolunteerAssignmentCommand : ICommand<Result<VolunteerAssignmentDto>>
{
    public Guid AssignmentId { get; init; }
    public decimal? HoursWorked { get; init; }
    public string? Notes { get; init; }
}

public class CompleteVolunteerAssignmentCommandValidator : AbstractValidator<CompleteVolunteerAssignmentCommand>
{
    public CompleteVolunteerAssignmentCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, which is the default when no id is supplied.
        RuleFor(x => x.AssignmentId)
            .NotEmpty().WithMessage("Assignment ID is required");

        // When HoursWorked is null the rule is skipped. A value of 0 passes and -1 fails.
        RuleFor(x => x.HoursWorked)
            .GreaterThanOrEqualTo(0).WithMessage("Hours worked must be non-negative")
            .When(x => x.HoursWorked.HasValue);
    }
}
