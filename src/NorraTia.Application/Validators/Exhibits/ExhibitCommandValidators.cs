/*
 * Declares FluentValidation rules for the exhibit commands. Create and update check required text
 * fields, length caps and date order, while delete, archive and publish only need a non-empty
 * identifier. Each validator builds its rules once in its constructor, and the library reports
 * failures from every rule rather than stopping at the first.
 */
using FluentValidation;
using NorraTia.Application.Commands.Exhibits;
using NorraTia.Application.Common;

namespace NorraTia.Application.Validators.Exhibits;

public class CreateExhibitCommandValidator : AbstractValidator<CreateExhibitCommand>
{
    public CreateExhibitCommandValidator(IApplicationDbContext context)
    {
        RuleFor(c => c.OrganizationId)
            .NotEmpty()
            .WithMessage("Organization ID is required");

        // NotEmpty rejects null, empty and whitespace-only names, so the 200-character cap only
        // matters for real input.
        RuleFor(c => c.Name)
            .NotEmpty()
            .WithMessage("Exhibit name is required")
            .MaximumLength(200)
            .WithMessage("Exhibit name cannot exceed 200 characters");

        RuleFor(c => c.Description)
            .NotEmpty()
            .WithMessage("Description is required")
            .MaximumLength(2000)
            .WithMessage("Description cannot exceed 2000 characters");

        // The rule targets the whole command because it compares two properties. It passes when
        // either date is missing, so only a full range is checked: equal dates pass, but an end
        // one day before the start fails.
        RuleFor(c => c)
            .Must(c => !c.StartDate.HasValue || !c.EndDate.HasValue || c.EndDate >= c.StartDate)
            .WithMessage("End date must be after or equal to start date");

        // The When guard skips the length check for null or blank notes, so notes stay optional;
        // any non-blank value over 4000 characters fails.
        RuleFor(c => c.CuratorNotes)
            .MaximumLength(4000)
            .WithMessage("Curator notes cannot exceed 4000 characters")
            .When(c => !string.IsNullOrWhiteSpace(c.CuratorNotes));

        RuleFor(c => c.PublicNotes)
            .MaximumLength(4000)
            .WithMessage("Public notes cannot exceed 4000 characters")
            .When(c => !string.IsNullOrWhiteSpace(c.PublicNotes));
    }
}

/// <summary>
/// Repeats the create rules but keys on ExhibitId instead of OrganizationId, so a change to one
/// validator's text or date rules should be mirrored in the other.
/// </summary>
public class UpdateExhibitCommandValidator : AbstractValidator<UpdateExhibitCommand>
{
    public UpdateExhibitCommandValidator(IApplicationDbContext context)
    {
        RuleFor(c => c.ExhibitId)
            .NotEmpty()
            .WithMessage("Exhibit ID is required");

        RuleFor(c => c.Name)
            .NotEmpty()
            .WithMessage("Exhibit name is required")
            .MaximumLength(200)
            .WithMessage("Exhibit name cannot exceed 200 characters");

        RuleFor(c => c.Description)
            .NotEmpty()
            .WithMessage("Description is required")
            .MaximumLength(2000)
            .WithMessage("Description cannot exceed 2000 characters");

        RuleFor(c => c)
            .Must(c => !c.StartDate.HasValue || !c.EndDate.HasValue || c.EndDate >= c.StartDate)
            .WithMessage("End date must be after or equal to start date");

        RuleFor(c => c.CuratorNotes)
            .MaximumLength(4000)
            .WithMessage("Curator notes cannot exceed 4000 characters")
            .When(c => !string.IsNullOrWhiteSpace(c.CuratorNotes));

        RuleFor(c => c.PublicNotes)
            .MaximumLength(4000)
            .WithMessage("Public notes cannot exceed 4000 characters")
            .When(c => !string.IsNullOrWhiteSpace(c.PublicNotes));
    }
}

/// <summary>
/// Only the identifier is checked here; whether the exhibit exists is left to later handling.
/// </summary>
public class DeleteExhibitCommandValidator : AbstractValidator<DeleteExhibitCommand>
{
    public DeleteExhibitCommandValidator()
    {
        RuleFor(c => c.ExhibitId)
            .NotEmpty()
            .WithMessage("Exhibit ID is required");
    }
}

public class ArchiveExhibitCommandValidator : AbstractValidator<ArchiveExhibitCommand>
{
    public ArchiveExhibitCommandValidator()
    {
        RuleFor(c => c.ExhibitId)
            .NotEmpty()
            .WithMessage("Exhibit ID is required");
    }
}

public class PublishExhibitCommandValidator : AbstractValidator<PublishExhibitCommand>
{
    public PublishExhibitCommandValidator()
    {
        // Publish names its identifier Id rather than ExhibitId but reports the same message as
        // the other exhibit commands.
        RuleFor(c => c.Id)
            .NotEmpty()
            .WithMessage("Exhibit ID is required");
    }
}
