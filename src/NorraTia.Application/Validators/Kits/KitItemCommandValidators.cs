/*
 * Holds FluentValidation checks for adding or removing a kit item and for restoring a kit. Each
 * one only requires its identifiers to be non-empty and uses the library's default messages.
 */
using FluentValidation;
using NorraTia.Application.Commands.Kits;

namespace NorraTia.Application.Validators.Kits;

public class AddKitItemCommandValidator : AbstractValidator<AddKitItemCommand>
{
    public AddKitItemCommandValidator()
    {
        RuleFor(c => c.KitId).NotEmpty();
        RuleFor(c => c.RollingStockId).NotEmpty();
    }
}

public class RemoveKitItemCommandValidator : AbstractValidator<RemoveKitItemCommand>
{
    public RemoveKitItemCommandValidator()
    {
        RuleFor(c => c.KitId).NotEmpty();
        RuleFor(c => c.KitItemId).NotEmpty();
    }
}

public class RestoreKitCommandValidator : AbstractValidator<RestoreKitCommand>
{
    public RestoreKitCommandValidator() =>
        RuleFor(c => c.Id).NotEmpty();
}
