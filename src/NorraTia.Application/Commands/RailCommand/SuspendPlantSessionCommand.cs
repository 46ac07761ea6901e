using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Suspends an active plant session, capturing a state snapshot so the session
/// can be resumed later without losing its live state.
/// </summary>
public class SuspendPlantSessionCommand : ICommand<SuspendPlantSessionResult>
{
    public Guid OrganizationId { get; set; }
    public Guid PlantSessionId { get; set; }
    /// <summary>
    /// Defaults to an empty string, and that is what Suspend receives when the caller omits it.
    /// </summary>
    public string StateSnapshotJson { get; set; } = string.Empty;
}

public class SuspendPlantSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SuspendPlantSessionCommandHandler : ICommandHandler<SuspendPlantSessionCommand, SuspendPlantSessionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public SuspendPlantSessionCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<SuspendPlantSessionResult> HandleAsync(SuspendPlantSessionCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return new SuspendPlantSessionResult { Success = false, ErrorMessage = "Organization context not found" };
        }

        // A session id from another tenant, or a soft-deleted one, gives "Plant session not
        // found."
        var session = await _context.PlantSessions
            .FirstOrDefaultAsync(s => s.Id == command.PlantSessionId
                                      && s.OrganizationId == tenantId.Value
                                      && s.DeletedAt == null, cancellationToken);

        if (session == null)
        {
            return new SuspendPlantSessionResult { Success = false, ErrorMessage = "Plant session not found." };
        }

        // Only Active sessions can move to suspended. Suspending an already suspended session
        // fails instead of being a no-op, so the first snapshot is never replaced.
        if (session.Status != PlantSessionStatus.Active)
        {
            return new SuspendPlantSessionResult { Success = false, ErrorMessage = "Only active sessions can be suspended." };
        }

        // The snapshot is passed through without parsing. Its content is not validated here.
        session.Suspend(command.StateSnapshotJson);
        await _context.SaveChangesAsync(cancellationToken);

        return new SuspendPlantSessionResult { Success = true };
    }
}
