using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Opens the long-lived plant session that represents the live railroad state.
/// </summary>
public class StartPlantSessionCommand : ICommand<StartPlantSessionResult>
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
}

public class StartPlantSessionResult
{
    public Guid PlantSessionId { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Opens a plant session only when the layout has no other Active one in this tenant.
/// </summary>
public class StartPlantSessionCommandHandler : ICommandHandler<StartPlantSessionCommand, StartPlantSessionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public StartPlantSessionCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<StartPlantSessionResult> HandleAsync(StartPlantSessionCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return new StartPlantSessionResult { Success = false, ErrorMessage = "Organization context not found" };
        }

        // Only Active, non-deleted sessions block a new one. A suspended session for the same
        // layout does not prevent starting another.
        var hasActiveSession = await _context.PlantSessions.AnyAsync(
            s => s.OrganizationId == tenantId.Value
                 && s.LayoutId == command.LayoutId
                 && s.Status == PlantSessionStatus.Active
                 && s.DeletedAt == null,
            cancellationToken);

        if (hasActiveSession)
        {
            return new StartPlantSessionResult
            {
                Success = false,
                ErrorMessage = "An active plant session already exists for this layout."
            };
        }

        // Scoped to the tenant from the service; command.OrganizationId is not read.
        var session = PlantSession.Create(tenantId.Value, command.LayoutId);
        _context.PlantSessions.Add(session);
        await _context.SaveChangesAsync(cancellationToken);

        return new StartPlantSessionResult { PlantSessionId = session.Id, Success = true };
    }
}
