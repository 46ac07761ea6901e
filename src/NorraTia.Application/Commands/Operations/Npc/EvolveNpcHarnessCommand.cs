/*
 * Passes an operator's request for a harness evolution pass on one NPC persona to the evolver and
 * returns a summary. The handler checks the required ids and role code again, copies the command
 * into a HarnessEvolutionRequest, awaits IHarnessEvolver.EvolveAsync, and reduces its lists of
 * passes to counts. The validator and the handler check the same required fields.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations.Npc;

/// <summary>ADR-0175 D8 — request an evolution pass against an NPC's
/// anonymous harness. Operations Manager UI invokes this from the
/// "Evolve harness" button.</summary>
public record EvolveNpcHarnessCommand : ICommand<Result<EvolveNpcHarnessResult>>, ITrackedCommand
{
    public Guid OrganizationId { get; init; }
    public Guid OpsSessionId { get; init; }
    public Guid NpcPersonaId { get; init; }
    /// <summary>Role code (e.g. "FRA-109"). Used to resolve the
    /// catalog tracker request and the harness generation row.</summary>
    public string RoleCode { get; init; } = string.Empty;
    public RailroadEra Era { get; init; }
    public NpcRole NpcRole { get; init; }
    public int StepNumber { get; init; }
    /// <summary>When true, the evolver runs even if the anonymous
    /// trigger policy would skip (operator manually kicked off).</summary>
    public bool ForceRun { get; init; }

    /// <summary>
    /// A constant code exposed for ITrackedCommand; it is the same for every instance, whatever the
    /// inputs.
    /// </summary>
    public string OperationCode => "OP_NPC_EVOLVE_SESSION";
}

public record EvolveNpcHarnessResult
{
    public bool Evolved { get; init; }
    public string? SkipReason { get; init; }
    public int Generation { get; init; }
    public int SucceededPassCount { get; init; }
    public int FailedPassCount { get; init; }
}

public class EvolveNpcHarnessCommandValidator : AbstractValidator<EvolveNpcHarnessCommand>
{
    public EvolveNpcHarnessCommandValidator()
    {
        RuleFor(x => x.OrganizationId).NotEmpty();
        RuleFor(x => x.OpsSessionId).NotEmpty();
        RuleFor(x => x.NpcPersonaId).NotEmpty();
        RuleFor(x => x.RoleCode).NotEmpty().MaximumLength(64);
        // Zero is accepted as a step number; only negative steps are rejected.
        RuleFor(x => x.StepNumber).GreaterThanOrEqualTo(0);
    }
}

public class EvolveNpcHarnessCommandHandler : ICommandHandler<EvolveNpcHarnessCommand, Result<EvolveNpcHarnessResult>>
{
    private readonly IHarnessEvolver _evolver;

    public EvolveNpcHarnessCommandHandler(IHarnessEvolver evolver)
    {
        _evolver = evolver;
    }

    public async Task<Result<EvolveNpcHarnessResult>> HandleAsync(
        EvolveNpcHarnessCommand command,
        CancellationToken cancellationToken = default)
    {
        // These checks repeat the validator's rules, so the handler still refuses empty ids or a
        // blank role code when it runs without validation.
        if (command.OrganizationId == Guid.Empty)
            return Result<EvolveNpcHarnessResult>.Failure("OrganizationId is required.");
        if (command.OpsSessionId == Guid.Empty)
            return Result<EvolveNpcHarnessResult>.Failure("OpsSessionId is required.");
        if (command.NpcPersonaId == Guid.Empty)
            return Result<EvolveNpcHarnessResult>.Failure("NpcPersonaId is required.");
        if (string.IsNullOrWhiteSpace(command.RoleCode))
            return Result<EvolveNpcHarnessResult>.Failure("RoleCode is required.");

        // Only the role code is changed on the way through: " FRA-109 " reaches the evolver as
        // "FRA-109". Every other field is copied as is.
        var request = new HarnessEvolutionRequest
        {
            OrganizationId = command.OrganizationId,
            OpsSessionId = command.OpsSessionId,
            NpcPersonaId = command.NpcPersonaId,
            RoleCode = command.RoleCode.Trim(),
            Era = command.Era,
            NpcRole = command.NpcRole,
            StepNumber = command.StepNumber,
            ForceRun = command.ForceRun,
        };

        // Exceptions from the evolver are not caught, so they propagate instead of becoming a
        // Failure result.
        var result = await _evolver.EvolveAsync(request, cancellationToken);

        // A skipped run still returns Success, so callers must check Evolved and SkipReason. Only
        // the pass counts are kept: two succeeded passes and one failed pass become 2 and 1.
        return Result<EvolveNpcHarnessResult>.Success(new EvolveNpcHarnessResult
        {
            Evolved = result.Evolved,
            SkipReason = result.SkipReason,
            Generation = result.Generation,
            SucceededPassCount = result.SucceededPasses.Count,
            FailedPassCount = result.FailedPasses.Count,
        });
    }
}
