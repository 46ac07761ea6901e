/*
 * Turns a derived source, meaning any SourceKind other than Manual plus a reference id, into a
 * persisted Trainmaster incident for the current tenant. The validator declares field rules. The
 * handler repeats the essential checks itself, so they still hold if validation is skipped. The
 * handler first refuses a second promotion of the same tenant, source and reference, then builds
 * the incident through TrainmasterIncident.PromoteFromSource, saves it, and returns Result
 * failures instead of throwing for expected problems.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Roles;

public record PromoteIncidentFromSourceCommand : ICommand<Result<IncidentActionResult>>
{
    public Guid LayoutId { get; init; }
    public TrainmasterIncidentSourceKind SourceKind { get; init; }
    public Guid SourceRefId { get; init; }

    public TrainmasterIncidentCategory Category { get; init; }
    /// <summary>
    /// The type is written with its namespace so that the Domain.Entities IncidentSeverity is the
    /// one used.
    /// </summary>
    public Domain.Entities.IncidentSeverity Severity { get; init; }
    /// <summary>
    /// The default is empty rather than null, so a command that never sets Title fails the NotEmpty
    /// rule.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string? Territory { get; init; }
    public string? Description { get; init; }
    public Guid? AcknowledgedByUserId { get; init; }
}

public class PromoteIncidentFromSourceCommandValidator : AbstractValidator<PromoteIncidentFromSourceCommand>
{
    public PromoteIncidentFromSourceCommandValidator()
    {
        RuleFor(x => x.LayoutId).NotEmpty();
        // IsInEnum rejects integers cast to the enum that match no member. Manual is refused on
        // top of that, with the same message the handler uses.
        RuleFor(x => x.SourceKind).IsInEnum().NotEqual(TrainmasterIncidentSourceKind.Manual)
            .WithMessage("Promotion requires a derived SourceKind, not Manual.");
        RuleFor(x => x.SourceRefId).NotEmpty();
        RuleFor(x => x.Category).IsInEnum();
        RuleFor(x => x.Severity).IsInEnum();
        // Lengths are counted in characters: a 300-character title passes and 301 fails. Territory
        // and Description are optional, so null passes their limits.
        RuleFor(x => x.Title).NotEmpty().MaximumLength(300);
        RuleFor(x => x.Territory).MaximumLength(200);
        RuleFor(x => x.Description).MaximumLength(2000);
    }
}

public class PromoteIncidentFromSourceCommandHandler
    : ICommandHandler<PromoteIncidentFromSourceCommand, Result<IncidentActionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public PromoteIncidentFromSourceCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IncidentActionResult>> HandleAsync(
        PromoteIncidentFromSourceCommand command,
        CancellationToken cancellationToken = default)
    {
        // This tenant lookup returns a plain Guid, where Guid.Empty means no tenant.
        var tenantId = _tenantService.GetCurrentTenantId();
        if (tenantId == Guid.Empty)
            return Result<IncidentActionResult>.Failure("No active tenant.");
        if (command.LayoutId == Guid.Empty)
            return Result<IncidentActionResult>.Failure("LayoutId is required.");
        // This repeats the validator's Manual rule, so a handler invoked directly still refuses
        // it.
        if (command.SourceKind == TrainmasterIncidentSourceKind.Manual)
            return Result<IncidentActionResult>.Failure("Promotion requires a derived SourceKind, not Manual.");
        if (command.SourceRefId == Guid.Empty)
            return Result<IncidentActionResult>.Failure("SourceRefId is required.");

        // (source, sourceRef) idempotency: an existing non-deleted incident
        // for this tenant + source + ref blocks a duplicate promotion.
        var alreadyPromoted = await _context.TrainmasterIncidents.AnyAsync(
            i => i.DeletedAt == null
                 && i.OrganizationId == tenantId
                 && i.SourceKind == command.SourceKind
                 && i.SourceRefId == command.SourceRefId,
            cancellationToken);

        // Soft-deleted incidents are excluded from the check above, so a source whose earlier
        // incident was deleted can be promoted again.
        if (alreadyPromoted)
            return Result<IncidentActionResult>.Failure("This source has already been promoted to a persisted incident.");

        // Declared outside the try so the built incident can be used after the catch.
        TrainmasterIncident incident;
        try
        {
            incident = TrainmasterIncident.PromoteFromSource(
                tenantId,
                command.LayoutId,
                command.SourceKind,
                command.SourceRefId,
                command.Category,
                command.Severity,
                command.Title,
                command.Territory,
                command.Description,
                command.AcknowledgedByUserId);
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException from the factory becomes a failure result. Any other
            // exception, including one from SaveChangesAsync, reaches the caller.
            return Result<IncidentActionResult>.Failure(ex.Message);
        }

        _context.TrainmasterIncidents.Add(incident);
        await _context.SaveChangesAsync(cancellationToken);

        // The result is built after saving, from the same incident instance that was added.
        return Result<IncidentActionResult>.Success(IncidentActionResult.From(incident));
    }
}
