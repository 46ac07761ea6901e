/*
 * Rejects a delete-kit command whose Id is empty, using FluentValidation's default message.
 */
using FluentValidation;
using NorraTia.Application.Commands.Kits;

namespace NorraTia.Application.Validators.Kits;

public class DeleteKitCommandValidator : AbstractValidator<DeleteKitCommand>
{
    public DeleteKitCommandValidator() =>
        RuleFor(c => c.Id).NotEmpty();
}
