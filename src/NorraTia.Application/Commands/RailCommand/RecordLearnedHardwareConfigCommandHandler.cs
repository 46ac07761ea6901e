/*
 * Records the outcome of a hardware learn attempt against one of the current tenant's connections.
 * The handler first checks the request: the outcome must be Learned or Failed, and a Learned
 * outcome must carry a driver type and a connection string. It then loads the connection if it
 * exists and is not soft-deleted. A Learned outcome overwrites the connection's driver config and
 * capability flags. An audit row of before and after values is added for either outcome, and one
 * save persists the connection change and the audit together.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// On failure only Success and ErrorMessage are set, while AuditId and LearnState are filled only
/// after a successful save.
/// </summary>
public class RecordLearnedHardwareConfigResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? AuditId { get; set; }
    public HardwareLearnState? LearnState { get; set; }
}

public class RecordLearnedHardwareConfigCommandHandler : ICommandHandler<RecordLearnedHardwareConfigCommand, RecordLearnedHardwareConfigResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public RecordLearnedHardwareConfigCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<RecordLearnedHardwareConfigResult> HandleAsync(
        RecordLearnedHardwareConfigCommand command,
        CancellationToken cancellationToken = default)
    {
        // Any non-terminal learn state is rejected here, before the database is touched.
        if (command.Outcome is not (HardwareLearnState.Learned or HardwareLearnState.Failed))
        {
            return new RecordLearnedHardwareConfigResult
            {
                Success = false,
                ErrorMessage = "Outcome must be a terminal learn state (Learned or Failed)."
            };
        }
        // A Failed outcome needs neither field, and a value of only whitespace counts as missing.
        if (command.Outcome == HardwareLearnState.Learned
            && (string.IsNullOrWhiteSpace(command.DriverType) || string.IsNullOrWhiteSpace(command.ConnectionString)))
        {
            return new RecordLearnedHardwareConfigResult
            {
                Success = false,
                ErrorMessage = "A learned config requires DriverType and ConnectionString."
            };
        }

        var tenantId = _tenantService.GetCurrentTenantId();
        // Filtering by tenant and soft-delete means a connection belonging to another organization
        // returns the same "not found" as a missing id.
        var connection = await _context.LayoutHardwareConnections
            .FirstOrDefaultAsync(c => c.Id == command.ConnectionId
                && c.OrganizationId == tenantId && c.DeletedAt == null, cancellationToken);
        if (connection is null)
            return new RecordLearnedHardwareConfigResult { Success = false, ErrorMessage = "Connection not found" };

        // Capture the config before mutating the aggregate so the audit row
        // carries before/after values.
        var previousDriverType = connection.DriverType;
        var previousConnectionString = connection.ConnectionString;
        var previousDriverConfig = connection.DriverConfig;

        // On a Failed outcome the connection is left as it was, so the audit's before and after
        // values come out identical.
        if (command.Outcome == HardwareLearnState.Learned)
        {
            // The null-forgiving operators rely on the check above, which rejects a Learned
            // outcome with a blank DriverType or ConnectionString.
            connection.ApplyLearnedConfig(
                command.DriverType!, command.ConnectionString!, command.DriverConfig,
                command.CanTrackPower, command.CanLocoControl, command.CanTurnoutControl, command.CanDetection,
                command.CanSignalControl, command.CanRailCom, command.CanProgramming);
        }

        // The "after" values are read back from the connection, so they reflect whatever
        // ApplyLearnedConfig stored.
        var audit = DriverConfigChangeAudit.RecordLearn(
            connection.LayoutId, connection.Id, connection.SlotNumber,
            previousDriverType, connection.DriverType,
            previousConnectionString, connection.ConnectionString,
            previousDriverConfig, connection.DriverConfig,
            command.Outcome, command.Note, tenantId);
        _context.DriverConfigChangeAudits.Add(audit);
        // The same save persists the mutated connection and the new audit row.
        await _context.SaveChangesAsync(cancellationToken);

        return new RecordLearnedHardwareConfigResult
        {
            Success = true, AuditId = audit.Id, LearnState = command.Outcome
        };
    }
}
