using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class UpdateHardwareConnectionCommand : ICommand<UpdateHardwareConnectionResult>
{
    public Guid ConnectionId { get; set; }
    public string DriverType { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public string? DisplayName { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public bool AutoConnect { get; set; } = true;
    public bool CanTrackPower { get; set; }
    public bool CanLocoControl { get; set; }
    public bool CanTurnoutControl { get; set; }
    public bool CanDetection { get; set; }
    public bool CanSignalControl { get; set; }
    public bool CanRailCom { get; set; }
    public bool CanProgramming { get; set; }
    public bool IsPrimary { get; set; }
    public int SortOrder { get; set; }
    public string? DriverConfig { get; set; }
    public string Source { get; set; } = "web";
}

public class UpdateHardwareConnectionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateHardwareConnectionCommandHandler : ICommandHandler<UpdateHardwareConnectionCommand, UpdateHardwareConnectionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateHardwareConnectionCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<UpdateHardwareConnectionResult> HandleAsync(UpdateHardwareConnectionCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        var connection = await _context.LayoutHardwareConnections
            .FirstOrDefaultAsync(c => c.Id == command.ConnectionId && c.OrganizationId == tenantId && c.DeletedAt == null, cancellationToken);

        if (connection == null)
        {
            return new UpdateHardwareConnectionResult { Success = false, ErrorMessage = "Connection not found" };
        }

        connection.Update(
            displayName: command.DisplayName,
            connectionString: command.ConnectionString,
            driverType: command.DriverType,
            canTrackPower: command.CanTrackPower,
            canLocoControl: command.CanLocoControl,
            canTurnoutControl: command.CanTurnoutControl,
            canDetection: command.CanDetection,
            canSignalControl: command.CanSignalControl,
            canRailCom: command.CanRailCom,
            canProgramming: command.CanProgramming,
            isPrimary: command.IsPrimary,
            isEnabled: command.IsEnabled,
            autoConnect: command.AutoConnect,
            sortOrder: command.SortOrder,
            driverConfig: command.DriverConfig,
            lastModifiedSource: command.Source);

        await _context.SaveChangesAsync(cancellationToken);

        return new UpdateHardwareConnectionResult { Success = true };
    }
}
