/*
 * Request to open an incident by hand on a layout, with a validator bounding its enum values and
 * text lengths.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Roles;

public record CreateManualIncidentCommand : ICommand<Result<IncidentActionResult>>
{
    public Guid LayoutId { get; init; }
    public TrainmasterIncidentCategory Category { get; init; }
    public IncidentSeverity Severity { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? Territory { get; init; }
    public string? Description { get; init; }
    public Guid? OpenedByUserId { get; init; }
}

public class CreateManualIncidentCommandValidator
    : AbstractValidator<CreateManualIncidentCommand>
{
    public CreateManualIncidentCommandValidator()
    {
        RuleFor(x => x.LayoutId).NotEmpty();
        // IsInEnum rejects numeric values cast to the enum type that match no defined member.
        RuleFor(x => x.Category).IsInEnum();
        RuleFor(x => x.Severity).IsInEnum();
        // Limits are in characters. Title must be non-empty and at most 300. Territory and
        // Description may be null, since MaximumLength passes null, but are capped at 200 and
        // 2000.
        RuleFor(x => x.Title).NotEmpty().MaximumLength(300);
        RuleFor(x => x.Territory).MaximumLength(200);
        RuleFor(x => x.Description).MaximumLength(2000);
    }
}
