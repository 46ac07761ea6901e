/*
 * Defines the request and result for registering a hardware connection on a layout, and the
 * handler that creates and stores it. The handler takes the organization from the tenant service.
 * It builds the connection entity from the driver type, connection string and display name, then
 * applies the remaining settings through a second Update call. The entity is added and saved, and
 * its new id is returned.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// LayoutId and the three string settings are passed straight to the entity. The command carries no
/// per-field checks of its own.
/// </summary>
public class CreateHardwareConnectionCommand : ICommand<CreateHardwareConnectionResult>
{
    public Guid LayoutId { get; set; }
    public string DriverType { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// IsEnabled and AutoConnect default to true, so a request that leaves them out creates an
    /// enabled connection that connects automatically.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public bool AutoConnect { get; set; } = true;
    /// <summary>
    /// The capability flags default to false and reach the entity only through the Update call in
    /// the handler.
    /// </summary>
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
    /// <summary>
    /// Passed to Update as lastModifiedSource. It defaults to "web" when the caller leaves it out.
    /// </summary>
    public string Source { get; set; } = "web";
}

public class CreateHardwareConnectionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? ConnectionId { get; set; }
}

public class CreateHardwareConnectionCommandHandler : ICommandHandler<CreateHardwareConnectionCommand, CreateHardwareConnectionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public CreateHardwareConnectionCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<CreateHardwareConnectionResult> HandleAsync(CreateHardwareConnectionCommand command, CancellationToken cancellationToken = default)
    {
        // The organization id comes from the tenant service, not from the command.
        var organizationId = _tenantService.GetCurrentTenantId();

        // Create takes only five values.
        var connection = LayoutHardwareConnection.Create(
            organizationId,
            command.LayoutId,
            command.DriverType,
            command.ConnectionString,
            command.DisplayName);

        // Update sets the capability flags, primary, enabled, auto-connect, sort order, driver
        // config and source, which Create does not take. It also passes the three strings and
        // display name again.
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
            lastModifiedSource: command.Source
        );

        _context.LayoutHardwareConnections.Add(connection);
        await _context.SaveChangesAsync(cancellationToken);

        // No failure result is built in this handler. An exception from SaveChangesAsync
        // propagates to the caller instead.
        return new CreateHardwareConnectionResult
        {
            Success = true,
            ConnectionId = connection.Id
        };
    }
}
