/*
 * Declares FluentValidation rules for SubmitPlayerReportCommand. It requires non-empty
 * organization, reporter and reported-player ids and forbids reporting oneself. Category and
 * severity must be defined enum values. Title must be 5 to 200 characters and description 20 to
 * 5000. The optional text fields are length-checked only when non-empty, and an incident
 * timestamp, if given, must not be later than the current UTC time.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Moderation;

public class SubmitPlayerReportValidator : AbstractValidator<SubmitPlayerReportCommand>
{
    public SubmitPlayerReportValidator()
    {
        RuleFor(x => x.OrganizationId)
            .NotEmpty()
            .WithMessage("Organization ID is required");

        RuleFor(x => x.ReporterId)
            .NotEmpty()
            .WithMessage("Reporter ID is required");

        RuleFor(x => x.ReportedPlayerId)
            .NotEmpty()
            .WithMessage("Reported player ID is required");

        // The rule reads two properties at once, so it targets the whole command; WithName makes
        // its error appear under ReportedPlayerId.
        RuleFor(x => x)
            .Must(x => x.ReporterId != x.ReportedPlayerId)
            .WithMessage("You cannot report yourself")
            .WithName("ReportedPlayerId");

        RuleFor(x => x.Category)
            .IsInEnum()
            .WithMessage("A valid report category is required");

        RuleFor(x => x.Severity)
            .IsInEnum()
            .WithMessage("A valid severity level is required");

        // For example, a four-character title such as "Spam" passes NotEmpty and MaximumLength but
        // fails MinimumLength.
        RuleFor(x => x.Title)
            .NotEmpty()
            .WithMessage("Report title is required")
            .MaximumLength(200)
            .WithMessage("Title cannot exceed 200 characters")
            .MinimumLength(5)
            .WithMessage("Title must be at least 5 characters");

        RuleFor(x => x.Description)
            .NotEmpty()
            .WithMessage("Report description is required")
            .MinimumLength(20)
            .WithMessage("Description must be at least 20 characters")
            .MaximumLength(5000)
            .WithMessage("Description cannot exceed 5000 characters");

        // The When guard skips null or empty values, so these optional fields can be omitted
        // entirely.
        RuleFor(x => x.Subcategory)
            .MaximumLength(50)
            .WithMessage("Subcategory cannot exceed 50 characters")
            .When(x => !string.IsNullOrEmpty(x.Subcategory));

        RuleFor(x => x.PageUrl)
            .MaximumLength(500)
            .WithMessage("Page URL cannot exceed 500 characters")
            .When(x => !string.IsNullOrEmpty(x.PageUrl));

        RuleFor(x => x.ComponentContext)
            .MaximumLength(200)
            .WithMessage("Component context cannot exceed 200 characters")
            .When(x => !string.IsNullOrEmpty(x.ComponentContext));

        RuleFor(x => x.ChatLogUrl)
            .MaximumLength(500)
            .WithMessage("Chat log URL cannot exceed 500 characters")
            .When(x => !string.IsNullOrEmpty(x.ChatLogUrl));

        // Checked against DateTime.UtcNow at validation time; a null timestamp skips the rule
        // through the When guard.
        RuleFor(x => x.IncidentTimestamp)
            .Must(t => t <= DateTime.UtcNow)
            .WithMessage("Incident timestamp cannot be in the future")
            .When(x => x.IncidentTimestamp.HasValue);
    }
}
