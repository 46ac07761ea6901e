/*
 * Validates a kit update: Id must be non-empty, and a non-blank Name must fit 200 characters and
 * be unique within the current tenant's kits, excluding the kit itself. Because the rule is async,
 * callers must use ValidateAsync.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Commands.Kits;
using NorraTia.Application.Common;

namespace NorraTia.Application.Validators.Kits;

public class UpdateKitCommandValidator : AbstractValidator<UpdateKitCommand>
{
    public UpdateKitCommandValidator(IApplicationDbContext context)
    {
        RuleFor(c => c.Id).NotEmpty();

        When(c => !string.IsNullOrWhiteSpace(c.Name), () =>
        {
            RuleFor(c => c.Name)
                .MaximumLength(200)
                .MustAsync(async (command, name, ct) =>
                {
                    var orgId = context.CurrentTenantId;
                    // Without a current tenant the check fails, returning the duplicate-name
                    // message.
                    if (!orgId.HasValue) return false;

                    return !await context.Kits.AnyAsync(
                        k => k.Id != command.Id
                             && k.OrganizationId == orgId
                             && k.Name == name, ct);
                })
                .WithMessage("A kit with this name already exists");
        });
    }
}
