/*
 * Escalates a tenant-owned incident to a role and saves the change. Both inputs are checked before
 * any database call, the incident is loaded with its ownership confirmed, and the entity performs
 * the escalation. The save runs only after the entity accepts.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Roles;

public class EscalateIncidentCommandHandler
    : ICommandHandler<EscalateIncidentCommand, Result<IncidentActionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public EscalateIncidentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IncidentActionResult>> HandleAsync(
        EscalateIncidentCommand command,
        CancellationToken cancellationToken = default)
    {
        if (command.IncidentId == Guid.Empty)
            return Result<IncidentActionResult>.Failure("IncidentId is required.");
        // A whitespace-only role such as "  " is rejected here too, so the handler does not depend
        // on the validator having run.
        if (string.IsNullOrWhiteSpace(command.EscalatedToRole))
            return Result<IncidentActionResult>.Failure("EscalatedToRole is required.");

        var (incident, error) = await IncidentCommandSupport.LoadOwnedAsync(
            _context, _tenantService, command.IncidentId, cancellationToken);
        if (incident is null)
            return Result<IncidentActionResult>.Failure(error!);

        try
        {
            // Both InvalidOperationException and ArgumentException from Escalate become a failed
            // Result with the exception's message; any other exception propagates and nothing is
            // saved.
            incident.Escalate(command.EscalatedToRole);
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
        return Result<IncidentActionResult>.Success(IncidentActionResult.From(incident));
    }
}
