/*
 * Request to begin response on one incident, carrying only its id, with a validator that rejects
 * an empty Guid.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Roles;

public record BeginIncidentResponseCommand : ICommand<Result<IncidentActionResult>>
{
    public Guid IncidentId { get; init; }
}

public class BeginIncidentResponseCommandValidator
    : AbstractValidator<BeginIncidentResponseCommand>
{
    public BeginIncidentResponseCommandValidator()
    {
        RuleFor(x => x.IncidentId).NotEmpty();
    }
}
