/*
 * Starts response on one incident owned by the current tenant in the same load, act and save order
 * as the other incident handlers. An empty id is rejected before the database is touched, the
 * incident is loaded through IncidentCommandSupport, the entity transition is applied, and the
 * change is persisted.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Roles;

public class BeginIncidentResponseCommandHandler
    : ICommandHandler<BeginIncidentResponseCommand, Result<IncidentActionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public BeginIncidentResponseCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IncidentActionResult>> HandleAsync(
        BeginIncidentResponseCommand command,
        CancellationToken cancellationToken = default)
    {
        if (command.IncidentId == Guid.Empty)
            return Result<IncidentActionResult>.Failure("IncidentId is required.");

        var (incident, error) = await IncidentCommandSupport.LoadOwnedAsync(
            _context, _tenantService, command.IncidentId, cancellationToken);
        if (incident is null)
            return Result<IncidentActionResult>.Failure(error!);

        try
        {
            // The entity decides whether its current state allows starting response. An
            // InvalidOperationException is reported as a failure with its message and skips the
            // save; other exception types propagate.
            incident.BeginResponse();
        }
        catch (InvalidOperationException ex)
        {
            return Result<IncidentActionResult>.Failure(ex.Message);
        }

        await _context.SaveChangesAsync(cancellationToken);
        return Result<IncidentActionResult>.Success(IncidentActionResult.From(incident));
    }
}
