/*
 * Defines the request to clear a blue flag on a train, naming the releasing crew, and validates
 * it.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public sealed record ClearBlueFlagCommand : ICommand<Result<OperatingModeStateDto>>
{
    public required Guid TrainId { get; init; }
    public required Guid ReleasingCrewId { get; init; }
    public Guid? BlueFlagHoldId { get; init; }
}

public sealed class ClearBlueFlagCommandValidator : AbstractValidator<ClearBlueFlagCommand>
{
    public ClearBlueFlagCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty. BlueFlagHoldId is optional and left unchecked.
        RuleFor(x => x.TrainId)
            .NotEmpty();

        RuleFor(x => x.ReleasingCrewId)
            .NotEmpty();
    }
}
