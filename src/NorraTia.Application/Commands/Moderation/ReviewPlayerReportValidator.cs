/*
 * Checks a report-review command with FluentValidation before it is handled. Both IDs must be
 * non-empty. The new status must be a defined enum value and one of three outcomes. Duplicate
 * needs an original report ID that differs from the report's own, and ActionTaken needs a reason.
 * Length caps apply only to text that is present.
 */
using FluentValidation;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Moderation;

/// <summary>
/// Validator for ReviewPlayerReportCommand
/// </summary>
public class ReviewPlayerReportValidator : AbstractValidator<ReviewPlayerReportCommand>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ReviewPlayerReportValidator"/> class.
    /// </summary>
    public ReviewPlayerReportValidator()
    {
        RuleFor(x => x.ReportId)
            .NotEmpty()
            .WithMessage("Report ID is required");

        RuleFor(x => x.ReviewerId)
            .NotEmpty()
            .WithMessage("Reviewer ID is required");

        RuleFor(x => x.NewStatus)
            .IsInEnum()
            .WithMessage("A valid status is required");

        // IsInEnum accepts any defined status, so a value such as Pending passes the rule above
        // but fails here with its own message.
        RuleFor(x => x.NewStatus)
            .Must(status => status == PlayerReportStatus.ActionTaken || 
                           status == PlayerReportStatus.Dismissed || 
                           status == PlayerReportStatus.Duplicate)
            .WithMessage("Status must be ActionTaken, Dismissed, or Duplicate");

        // Duplicate-specific validation
        RuleFor(x => x.DuplicateOfReportId)
            .NotEmpty()
            .When(x => x.NewStatus == PlayerReportStatus.Duplicate)
            .WithMessage("Original report ID is required when marking as duplicate");

        // The HasValue guard means a missing original ID reports only the "required" error from
        // the previous rule, not this one as well.
        RuleFor(x => x.DuplicateOfReportId)
            .Must((command, duplicateId) => duplicateId != command.ReportId)
            .When(x => x.NewStatus == PlayerReportStatus.Duplicate && x.DuplicateOfReportId.HasValue)
            .WithMessage("Report cannot be a duplicate of itself");

        // Action-specific validation
        RuleFor(x => x.ActionTaken)
            .MaximumLength(50)
            .When(x => !string.IsNullOrEmpty(x.ActionTaken))
            .WithMessage("Action taken cannot exceed 50 characters");

        // Only ActionTaken needs a reason; Dismissed or Duplicate reviews may omit it, while the
        // 1000-character cap below still applies to any reason given.
        RuleFor(x => x.ActionReason)
            .NotEmpty()
            .When(x => x.NewStatus == PlayerReportStatus.ActionTaken)
            .WithMessage("Action reason is required when action is taken");

        RuleFor(x => x.ActionReason)
            .MaximumLength(1000)
            .When(x => !string.IsNullOrEmpty(x.ActionReason))
            .WithMessage("Action reason cannot exceed 1000 characters");

        RuleFor(x => x.ModeratorNotes)
            .MaximumLength(5000)
            .When(x => !string.IsNullOrEmpty(x.ModeratorNotes))
            .WithMessage("Moderator notes cannot exceed 5000 characters");
    }
}
