/*
 * Lets a running instance take exclusive ownership of a tenant's hardware connection. Missing
 * input is rejected before the database is touched. The connection is loaded scoped to the tenant
 * and excluding deleted rows. The claim is refused if another instance holds it, and is otherwise
 * taken and saved. Every outcome comes back through the result object.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.RailCommand;

public class ClaimHardwareConnectionCommand : ICommand<ClaimHardwareConnectionResult>
{
    public Guid ConnectionId { get; set; }
    public Guid InstanceId { get; set; }
    public string MachineName { get; set; } = string.Empty;
}

/// <summary>
/// ClaimedAt and ClaimedByMachine are filled on success and on a conflict with another instance, so
/// callers can show who holds the connection.
/// </summary>
public class ClaimHardwareConnectionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? ClaimedAt { get; set; }
    public string? ClaimedByMachine { get; set; }
}

public class ClaimHardwareConnectionCommandHandler : ICommandHandler<ClaimHardwareConnectionCommand, ClaimHardwareConnectionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ClaimHardwareConnectionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<ClaimHardwareConnectionResult> HandleAsync(ClaimHardwareConnectionCommand command, CancellationToken cancellationToken = default)
    {
        // Checked first so an empty instance id never reaches Claim as the holder.
        if (command.InstanceId == Guid.Empty)
        {
            return new ClaimHardwareConnectionResult
            {
                Success = false,
                ErrorMessage = "InstanceId is required"
            };
        }

        if (string.IsNullOrWhiteSpace(command.MachineName))
        {
            return new ClaimHardwareConnectionResult
            {
                Success = false,
                ErrorMessage = "MachineName is required"
            };
        }

        var tenantId = _tenantService.GetCurrentTenantId();

        var connection = await _context.LayoutHardwareConnections
            .FirstOrDefaultAsync(c =>
                c.Id == command.ConnectionId &&
                c.OrganizationId == tenantId &&
                c.DeletedAt == null,
                cancellationToken);

        if (connection == null)
        {
            return new ClaimHardwareConnectionResult
            {
                Success = false,
                ErrorMessage = "Connection not found"
            };
        }

        // A connection already claimed by the same InstanceId passes this check. The instance can
        // call again on its own claim, and Claim runs again with the supplied machine name.
        if (connection.IsClaimed && connection.ClaimedByInstanceId != command.InstanceId)
        {
            return new ClaimHardwareConnectionResult
            {
                Success = false,
                ErrorMessage = $"Connection is already claimed by '{connection.ClaimedByMachine}'. " +
                              $"Release it from that machine first or wait for the claim to time out.",
                ClaimedAt = connection.ClaimedAt,
                ClaimedByMachine = connection.ClaimedByMachine
            };
        }

        connection.Claim(command.InstanceId, command.MachineName);
        await _context.SaveChangesAsync(cancellationToken);

        // ClaimedAt and ClaimedByMachine are read from the entity after Claim, so they reflect
        // what it stored.
        return new ClaimHardwareConnectionResult
        {
            Success = true,
            ClaimedAt = connection.ClaimedAt,
            ClaimedByMachine = connection.ClaimedByMachine
        };
    }
}
