/*
 * Acknowledges one incident for the current tenant. The id is checked, the incident is loaded with
 * its ownership confirmed, the entity's acknowledge step runs, and the change is saved. Every
 * refusal comes back as a failed Result, and nothing is saved unless the entity accepted the
 * action.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Roles;

public class AcknowledgeIncidentCommandHandler
    : ICommandHandler<AcknowledgeIncidentCommand, Result<IncidentActionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public AcknowledgeIncidentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IncidentActionResult>> HandleAsync(
        AcknowledgeIncidentCommand command,
        CancellationToken cancellationToken = default)
    {
        if (command.IncidentId == Guid.Empty)
            return Result<IncidentActionResult>.Failure("IncidentId is required.");

        var (incident, error) = await IncidentCommandSupport.LoadOwnedAsync(
            _context, _tenantService, command.IncidentId, cancellationToken);
        // LoadOwnedAsync returns a non-null error whenever it returns no incident: no tenant, an
        // unknown or deleted id, or an incident of another organization.
        if (incident is null)
            return Result<IncidentActionResult>.Failure(error!);

        try
        {
            // Only an InvalidOperationException becomes a failure, and then the save is skipped;
            // any other exception propagates.
            incident.Acknowledge(command.AcknowledgedByUserId);
        }
        catch (InvalidOperationException ex)
        {
            return Result<IncidentActionResult>.Failure(ex.Message);
        }

        await _context.SaveChangesAsync(cancellationToken);
        return Result<IncidentActionResult>.Success(IncidentActionResult.From(incident));
    }
}
