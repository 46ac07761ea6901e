using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Opens a named operational sub-session under an active plant session.
/// </summary>
public class StartOpsSessionCommand : ICommand<StartOpsSessionResult>
{
    public Guid OrganizationId { get; set; }
    public Guid PlantSessionId { get; set; }
    public Guid LayoutId { get; set; }
    public string SessionName { get; set; } = string.Empty;

    /// <summary>
    /// Passed to OpsSession.Create as given; null is allowed.
    /// </summary>
    public string? Era { get; set; }
}

public class StartOpsSessionResult
{
    public Guid OpsSessionId { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// The command's OrganizationId is never read. The tenant always comes from the tenant service.
/// </summary>
public class StartOpsSessionCommandHandler : ICommandHandler<StartOpsSessionCommand, StartOpsSessionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public StartOpsSessionCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<StartOpsSessionResult> HandleAsync(StartOpsSessionCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // A missing tenant returns a failure result instead of throwing.
        if (!tenantId.HasValue)
        {
            return new StartOpsSessionResult { Success = false, ErrorMessage = "Organization context not found" };
        }

        // The plant session must belong to this tenant, be Active and not soft-deleted. A
        // suspended parent is rejected like a missing one.
        var hasActiveSession = await _context.PlantSessions.AnyAsync(
            s => s.Id == command.PlantSessionId
                 && s.OrganizationId == tenantId.Value
                 && s.Status == PlantSessionStatus.Active
                 && s.DeletedAt == null,
            cancellationToken);

        if (!hasActiveSession)
        {
            return new StartOpsSessionResult
            {
                Success = false,
                ErrorMessage = "An active plant session is required to start an operations session."
            };
        }

        // Owned by the resolved tenant, not by command.OrganizationId.
        var session = OpsSession.Create(
            tenantId.Value,
            command.PlantSessionId,
            command.LayoutId,
            command.SessionName,
            command.Era);

        _context.OpsSessions.Add(session);
        await _context.SaveChangesAsync(cancellationToken);

        // The Id is read after SaveChangesAsync, so a failed save never returns an Id.
        return new StartOpsSessionResult { OpsSessionId = session.Id, Success = true };
    }
}
