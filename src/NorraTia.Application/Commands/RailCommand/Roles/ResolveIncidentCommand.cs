/*
 * Resolves a Trainmaster incident that belongs to the current tenant. The handler rejects an empty
 * id, loads the incident through IncidentCommandSupport.LoadOwnedAsync, and asks the entity to
 * resolve itself. It saves only if that call succeeded. Rule violations raised by the entity as
 * InvalidOperationException or ArgumentException become failure results instead of exceptions.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Roles;

/// <summary>
/// Resolves a persisted, tenant-owned Trainmaster incident.
/// </summary>
public record ResolveIncidentCommand : ICommand<Result<IncidentActionResult>>
{
    public Guid IncidentId { get; init; }
    public string? Resolution { get; init; }
    public Guid? ResolvedByUserId { get; init; }
}

public class ResolveIncidentCommandValidator : AbstractValidator<ResolveIncidentCommand>
{
    public ResolveIncidentCommandValidator()
    {
        RuleFor(x => x.IncidentId).NotEmpty();
        // Resolution may be null. If set, it may be at most 2000 characters.
        RuleFor(x => x.Resolution).MaximumLength(2000);
    }
}

public class ResolveIncidentCommandHandler : ICommandHandler<ResolveIncidentCommand, Result<IncidentActionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ResolveIncidentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IncidentActionResult>> HandleAsync(
        ResolveIncidentCommand command,
        CancellationToken cancellationToken = default)
    {
        if (command.IncidentId == Guid.Empty)
            return Result<IncidentActionResult>.Failure("IncidentId is required.");

        // LoadOwnedAsync returns the incident or a message. A null incident means the message is
        // set, which is why error! is used below.
        var (incident, error) = await IncidentCommandSupport.LoadOwnedAsync(
            _context, _tenantService, command.IncidentId, cancellationToken);
        if (incident == null)
            return Result<IncidentActionResult>.Failure(error!);

        try
        {
            // If Resolve throws, the method returns before SaveChangesAsync, so nothing is
            // written.
            incident.Resolve(command.Resolution, command.ResolvedByUserId);
        }
        catch (InvalidOperationException ex)
        {
            return Result<IncidentActionResult>.Failure(ex.Message);
        }
        catch (ArgumentException ex)
        {
            return Result<IncidentActionResult>.Failure(ex.Message);
        }

        await _context.SaveChangesAsync(cancellationToken);
        // The result reflects the incident's state after Resolve and the save.
        return Result<IncidentActionResult>.Success(IncidentActionResult.From(incident));
    }
}
