/*
 * Defines a command to acknowledge an incident by id, with an optional acknowledging user, and a
 * validator whose only rule rejects an empty IncidentId.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Roles;

public record AcknowledgeIncidentCommand : ICommand<Result<IncidentActionResult>>
{
    public Guid IncidentId { get; init; }
    public Guid? AcknowledgedByUserId { get; init; }
}

public class AcknowledgeIncidentCommandValidator : AbstractValidator<AcknowledgeIncidentCommand>
{
    public AcknowledgeIncidentCommandValidator()
    {
        RuleFor(x => x.IncidentId)
            .NotEmpty();
    }
}
