/*
 * Validates CreateOrganizationCommand. Name and email use the base validator's shared rules. The
 * type must be a defined enum value. The phone is checked only when it holds non-whitespace text.
 */
using FluentValidation;
using NorraTia.Application.Common.Validators;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Organizations;

/// <summary>
/// Validator for CreateOrganizationCommand.
/// </summary>
public class CreateOrganizationCommandValidator : BaseCommandValidator<CreateOrganizationCommand>
{
    public CreateOrganizationCommandValidator()
    {
        RuleForIdentifier(x => x.Name, "Organization name");

        RuleFor(x => x.Type)
            .IsInEnum()
            .WithMessage("Invalid organization type");

        RuleForEmail(x => x.Email, "Organization email");

        // A null, empty or blank phone skips both the character and length checks, so the field is
        // optional.
        When(x => !string.IsNullOrWhiteSpace(x.Phone), () =>
        {
            RuleFor(x => x.Phone)
                .Matches(@"^[\d\s\-\+\(\)]+$")
                .WithMessage("Phone number contains invalid characters")
                .MaximumLength(20)
                .WithMessage("Phone number must not exceed 20 characters");
        });
    }
}
