using FluentValidation;
using NorraTia.Application.Commands.Kits;

namespace NorraTia.Application.Validators.Kits;

/// <summary>
/// A new kit needs a name of at most 200 characters; whether the name is taken is checked by the
/// handler.
/// </summary>
public class CreateKitCommandValidator : AbstractValidator<CreateKitCommand>
{
    public CreateKitCommandValidator() =>
        RuleFor(c => c.Name).NotEmpty().MaximumLength(200);
}
