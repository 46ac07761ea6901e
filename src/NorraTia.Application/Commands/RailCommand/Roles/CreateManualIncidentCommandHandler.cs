/*
 * Creates a manual incident and saves it. The command carries no organization: the incident's
 * organization is always the current tenant id. Input checks made by the entity factory surface as
 * ArgumentException and become a failed Result with that message.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Roles;

public class CreateManualIncidentCommandHandler
    : ICommandHandler<CreateManualIncidentCommand, Result<IncidentActionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public CreateManualIncidentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IncidentActionResult>> HandleAsync(
        CreateManualIncidentCommand command,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        // This check runs first, so no incident is built with an empty organization id.
        if (tenantId == Guid.Empty)
            return Result<IncidentActionResult>.Failure("No active tenant.");

        if (command.LayoutId == Guid.Empty)
            return Result<IncidentActionResult>.Failure("LayoutId is required.");

        TrainmasterIncident incident;
        try
        {
            incident = TrainmasterIncident.CreateManual(
                organizationId: tenantId,
                layoutId: command.LayoutId,
                category: command.Category,
                severity: command.Severity,
                title: command.Title,
                territory: command.Territory,
                description: command.Description,
                openedByUserId: command.OpenedByUserId);
        }
        catch (ArgumentException ex)
        {
            // Returning here adds nothing to the context, so the save below never runs for a
            // rejected incident.
            return Result<IncidentActionResult>.Failure(ex.Message);
        }

        // Add only tracks the new entity; it is written when SaveChangesAsync runs.
        _context.TrainmasterIncidents.Add(incident);
        await _context.SaveChangesAsync(cancellationToken);

        return Result<IncidentActionResult>.Success(IncidentActionResult.From(incident));
    }
}
