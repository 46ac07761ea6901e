/*
 * Validates CreateOrganizationCommand with rules written out inline: a name of 2 to 100
 * characters, a required email of at most 255 characters, a defined type, and a phone capped at 20
 * characters.
 */
using FluentValidation;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Organizations;

/// <summary>
/// Validator for CreateOrganizationCommand.
/// </summary>
public class CreateOrganizationValidator : AbstractValidator<CreateOrganizationCommand>
{
    public CreateOrganizationValidator()
    {
        // FluentValidation keeps evaluating rules after a failure by default, so an empty name
        // reports both the required and the minimum-length messages.
        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage("Organization name is required")
            .MaximumLength(100)
            .WithMessage("Organization name cannot exceed 100 characters")
            .MinimumLength(2)
            .WithMessage("Organization name must be at least 2 characters");

        RuleFor(x => x.Email)
            .NotEmpty()
            .WithMessage("Email is required")
            .EmailAddress()
            .WithMessage("A valid email address is required")
            .MaximumLength(255)
            .WithMessage("Email cannot exceed 255 characters");

        RuleFor(x => x.Type)
            .IsInEnum()
            .WithMessage("A valid organization type is required");

        // The When condition covers only the length rule; a null or empty phone passes. The
        // phone's characters are not checked here.
        RuleFor(x => x.Phone)
            .MaximumLength(20)
            .WithMessage("Phone number cannot exceed 20 characters")
            .When(x => !string.IsNullOrEmpty(x.Phone));
    }
}
