using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class ReleaseHardwareConnectionClaimCommand : ICommand<ReleaseHardwareConnectionClaimResult>
{
    public Guid ConnectionId { get; set; }

    /// <summary>
    /// The instance id that holds the claim being released. The handler verifies
    /// this matches the row's ClaimedByInstanceId before releasing - a
    /// different instance cannot release someone else's claim even if it knows
    /// the connection id.
    /// </summary>
    public Guid InstanceId { get; set; }
}

public class ReleaseHardwareConnectionClaimResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ReleaseHardwareConnectionClaimCommandHandler
    : ICommandHandler<ReleaseHardwareConnectionClaimCommand, ReleaseHardwareConnectionClaimResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ReleaseHardwareConnectionClaimCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<ReleaseHardwareConnectionClaimResult> HandleAsync(
        ReleaseHardwareConnectionClaimCommand command,
        CancellationToken cancellationToken = default)
    {
        // An empty instance id is rejected up front, before it can be compared against the claim
        // holder.
        if (command.InstanceId == Guid.Empty)
            return new ReleaseHardwareConnectionClaimResult { Success = false, ErrorMessage = "InstanceId is required" };

        var tenantId = _tenantService.GetCurrentTenantId();
        var connection = await _context.LayoutHardwareConnections
            .FirstOrDefaultAsync(c => c.Id == command.ConnectionId && c.OrganizationId == tenantId && c.DeletedAt == null, cancellationToken);

        if (connection is null)
            return new ReleaseHardwareConnectionClaimResult { Success = false, ErrorMessage = "Connection not found" };

        // A release of an unclaimed row reports success without saving, so repeated calls change
        // nothing.
        if (!connection.IsClaimed)
        {
            // Already released - release is idempotent so the reaper / cleanup paths
            // can call this defensively without leaving the row in a broken state.
            return new ReleaseHardwareConnectionClaimResult { Success = true };
        }

        // Only the holder may release; the error names the holding machine, not its instance id.
        if (connection.ClaimedByInstanceId != command.InstanceId)
        {
            return new ReleaseHardwareConnectionClaimResult
            {
                Success = false,
                ErrorMessage = $"Cannot release — claim is held by '{connection.ClaimedByMachine}', not the calling instance."
            };
        }

        // The row is loaded with the tenant and soft-delete filters, so only a live connection of
        // the current organisation is released.
        connection.Release();
        await _context.SaveChangesAsync(cancellationToken);
        return new ReleaseHardwareConnectionClaimResult { Success = true };
    }
}
