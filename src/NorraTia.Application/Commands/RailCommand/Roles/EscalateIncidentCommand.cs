/*
 * Request to escalate one incident to a named role, with a validator requiring the id and a
 * non-empty role name of at most 100 characters.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Roles;

public record EscalateIncidentCommand : ICommand<Result<IncidentActionResult>>
{
    public Guid IncidentId { get; init; }
    public string EscalatedToRole { get; init; } = string.Empty;
}

public class EscalateIncidentCommandValidator
    : AbstractValidator<EscalateIncidentCommand>
{
    public EscalateIncidentCommandValidator()
    {
        RuleFor(x => x.IncidentId).NotEmpty();
        RuleFor(x => x.EscalatedToRole).NotEmpty().MaximumLength(100);
    }
}
