/*
 * Checks that a deletion request carries the exact confirmation word before it is handled.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using FluentValidation;

namespace NorraTia.Application.Commands.Account;

public class RequestAccountDeletionCommandValidator : AbstractValidator<RequestAccountDeletionCommand>
{
    public RequestAccountDeletionCommandValidator()
    {
        // With the default cascade, an empty value fails both rules and reports both messages, and
        // the match is exact, so "delete" fails.
        RuleFor(x => x.ConfirmationText)
            .NotEmpty().WithMessage("Confirmation text is required")
            .Equal("DELETE").WithMessage("You must type 'DELETE' to confirm account deletion");
    }
}
