/*
 * Declares the FluentValidation rules for UpdateMaintenanceLogCommand. Cost, time spent, operating
 * hours and notes are checked only when a value is present.
 */
using FluentValidation;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Validator for UpdateMaintenanceLogCommand
/// </summary>
public class UpdateMaintenanceLogCommandValidator : AbstractValidator<UpdateMaintenanceLogCommand>
{
    public UpdateMaintenanceLogCommandValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("Maintenance log ID is required");

        RuleFor(x => x.Type)
            .IsInEnum().WithMessage("Valid maintenance type is required");

        RuleFor(x => x.Description)
            .NotEmpty().WithMessage("Description is required")
            .MaximumLength(1000).WithMessage("Description must not exceed 1000 characters");

        // The limit is read from DateTime.UtcNow at each validation, so a date one minute ahead of
        // the current UTC time is rejected.
        RuleFor(x => x.Date)
            .LessThanOrEqualTo(x => DateTime.UtcNow).WithMessage("Maintenance date cannot be in the future");

        RuleFor(x => x.Cost)
            .GreaterThanOrEqualTo(0).WithMessage("Cost must be non-negative")
            .When(x => x.Cost.HasValue);

        // Zero minutes fails here, while zero cost and zero operating hours pass their rules.
        RuleFor(x => x.TimeSpentMinutes)
            .GreaterThan(0).WithMessage("Time spent must be positive")
            .When(x => x.TimeSpentMinutes.HasValue);

        RuleFor(x => x.OperatingHours)
            .GreaterThanOrEqualTo(0).WithMessage("Operating hours must be non-negative")
            .When(x => x.OperatingHours.HasValue);

        RuleFor(x => x.Notes)
            .MaximumLength(2000).WithMessage("Notes must not exceed 2000 characters")
            .When(x => !string.IsNullOrEmpty(x.Notes));

        RuleFor(x => x.DocumentIds)
            .Must(HaveUniqueIds).WithMessage("Duplicate document identifiers are not allowed");

        RuleForEach(x => x.Attachments)
            .NotEmpty().WithMessage("Attachment URL cannot be empty")
            .Must(BeValidUrl).WithMessage("Attachment must be a valid URL");
    }

    /// <summary>
    /// This accepts only strings that parse as absolute URIs, so a bare file name such as
    /// manual.pdf fails.
    /// </summary>
    private static bool BeValidUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out _);
    }

    private static bool HaveUniqueIds(List<Guid> ids)
    {
        // This compares the distinct count with the total count. For [a, b, a] that is 2 against
        // 3, so the rule fails.
        return ids.Distinct().Count() == ids.Count;
    }
}
