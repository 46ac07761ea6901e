using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Throttle;

/// <summary>
/// Command to stop one locomotive or all locomotives immediately.
/// RollingStockId is optional - null means stop all locomotives in scope.
/// </summary>
public class EmergencyStopCommand : ICommand<EmergencyStopResult>
{
    /// <summary>Organization ID for authorization.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>Rolling stock ID to stop (optional - if null, stops ALL locomotives in scope).</summary>
    public Guid? RollingStockId { get; set; }

    /// <summary>Layout ID to stop all locomotives in (optional - if null, uses OrganizationId scope).</summary>
    public Guid? LayoutId { get; set; }

    /// <summary>Reason for the emergency stop (for audit logging).</summary>
    public string Reason { get; set; } = "Emergency stop triggered";

    /// <summary>Session ID of the user who triggered the emergency stop.</summary>
    public string SessionId { get; set; } = string.Empty;
}

/// <summary>
/// Result of an emergency stop operation.
/// </summary>
public class EmergencyStopResult
{
    /// <summary>Whether the emergency stop was successful.</summary>
    public bool Success { get; set; }

    /// <summary>Error message if failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Number of locomotives that were stopped.</summary>
    public int LocomotivesAffected { get; set; }

    /// <summary>Locomotive names/IDs that could not be stopped.</summary>
    public List<string> FailedLocomotives { get; set; } = new();

    /// <summary>Timestamp of the emergency stop.</summary>
    public DateTime Timestamp { get; set; }
}

/// <summary>
/// Handler for EmergencyStopCommand.
/// EXECUTION PATH:
/// 1. Finds the target locomotive (or all locomotives with throttle sessions in scope)
/// 2. Takes the DCC address from the rolling stock (JmriId as fallback)
/// 3. Sends the E-Stop command to UE5 via SignalR
/// 4. Updates throttle session state to stopped
/// </summary>
public class EmergencyStopCommandHandler : ICommandHandler<EmergencyStopCommand, EmergencyStopResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILayoutHubClient _hubClient;
    private readonly ILogger<EmergencyStopCommandHandler> _logger;

    private static readonly RollingStockType[] LocomotiveTypes = new[]
    {
        RollingStockType.Locomotive,
        RollingStockType.DieselLocomotive,
        RollingStockType.SteamLocomotive,
        RollingStockType.ElectricLocomotive,
        RollingStockType.SwitchEngine
    };

    public EmergencyStopCommandHandler(
        IApplicationDbContext context,
        ILayoutHubClient hubClient,
        ILogger<EmergencyStopCommandHandler> logger)
    {
        _context = context;
        _hubClient = hubClient;
        _logger = logger;
    }

    private static string? GetDccAddress(Domain.Entities.RollingStock locomotive)
    {
        return locomotive.DccAddress ?? locomotive.JmriId;
    }

    public async Task<EmergencyStopResult> HandleAsync(EmergencyStopCommand command, CancellationToken cancellationToken = default)
    {
        // The single timestamp is taken once so the log, the result and every session update share
        // the same instant.
        var timestamp = DateTime.UtcNow;

        _logger.LogWarning(
            "EMERGENCY STOP triggered. Reason: {Reason}, Session: {Session}, OrgId: {OrgId}, TargetLocomotive: {RollingStockId}, TargetLayout: {LayoutId}",
            command.Reason, command.SessionId, command.OrganizationId, command.RollingStockId?.ToString() ?? "ALL", command.LayoutId?.ToString() ?? "ALL");

        // If specific rolling stock ID is provided, stop just that one
        if (command.RollingStockId.HasValue)
        {
            // A supplied RollingStockId takes this path even when LayoutId is also set; LayoutId
            // then has no effect.
            return await StopSingleLocomotiveAsync(command, timestamp, cancellationToken);
        }

        // Otherwise stop all locomotives
        return await StopAllLocomotivesAsync(command, timestamp, cancellationToken);
    }

    /// <summary>
    /// Stops a single locomotive and records its stopped state.
    /// </summary>
    private async Task<EmergencyStopResult> StopSingleLocomotiveAsync(
        EmergencyStopCommand command,
        DateTime timestamp,
        CancellationToken cancellationToken)
    {
        // This lookup has no locomotive-type filter, so any non-deleted rolling stock in the
        // organization can be stopped here, unlike the stop-all path.
        var locomotive = await _context.RollingStocks
            .FirstOrDefaultAsync(
                r => r.Id == command.RollingStockId &&
                     r.OrganizationId == command.OrganizationId &&
                     r.DeletedAt == null,
                cancellationToken);

        if (locomotive == null)
        {
            _logger.LogWarning(
                "E-Stop failed: Locomotive {RollingStockId} not found for organization {OrganizationId}",
                command.RollingStockId, command.OrganizationId);

            return new EmergencyStopResult
            {
                Success = false,
                ErrorMessage = "Locomotive not found",
                Timestamp = timestamp
            };
        }

        // DccAddress wins over JmriId; an empty DccAddress string is not null, so it does not fall
        // back and fails the check below.
        var address = GetDccAddress(locomotive);
        if (string.IsNullOrEmpty(address))
        {
            _logger.LogWarning(
                "E-Stop failed: Locomotive {ReportingMark} ({RollingStockId}) has no DCC address configured",
                locomotive.ReportingMark, locomotive.Id);

            return new EmergencyStopResult
            {
                Success = false,
                ErrorMessage = "Locomotive has no DCC address configured",
                Timestamp = timestamp
            };
        }

        // Send throttle command to UE5 via SignalR — UE5 executes JMRI E-Stop
        try
        {
            // The hub is sent this locomotive's address, and any exception is swallowed so the
            // database update still runs.
            await _hubClient.EmergencyStopCommandSent(int.Parse(address));
        }
        catch { /* UE5 broadcast is fire-and-forget; DB state is still updated below */ }

        // Update throttle session state
        var session = await _context.ThrottleSessions.FirstOrDefaultAsync(
            s => s.RollingStockId == locomotive.Id && s.OrganizationId == command.OrganizationId && s.DeletedAt == null,
            cancellationToken);

        // With no session yet, one is created so the stopped state is still recorded; a blank
        // SessionId is replaced by the literal owner "E-Stop".
        if (session == null)
        {
            session = ThrottleSession.Create(locomotive.Id, command.OrganizationId, string.IsNullOrWhiteSpace(command.SessionId) ? "E-Stop" : command.SessionId, timestamp);
            await _context.ThrottleSessions.AddAsync(session, cancellationToken);
        }

        // Speed 0 with direction "Stopped" is the stored stop state; this direction text is
        // outside what the throttle command accepts as input.
        session.UpdateThrottleState(0, "Stopped", timestamp);

        var result = new EmergencyStopResult
        {
            Success = true,
            LocomotivesAffected = 1,
            Timestamp = timestamp
        };

        // Persist state changes
        try
        {
            // A save failure keeps Success true and only sets ErrorMessage, because the stop was
            // already sent and must not be reported as not sent.
            await _context.SaveChangesAsync(cancellationToken);
        }
        catch (Exception saveEx)
        {
            _logger.LogError(saveEx, "Failed to persist E-Stop state changes to database for locomotive {ReportingMark}", locomotive.ReportingMark);
            // E-Stop was sent - mark as success with warning
            result.ErrorMessage = "E-Stop sent but state save failed. Database may be inconsistent.";
        }

        _logger.LogWarning(
            "EMERGENCY STOP completed for locomotive {ReportingMark} ({Address})",
            locomotive.ReportingMark, address);

        return result;
    }

    /// <summary>
    /// Stops all locomotives with a throttle session in the organization/layout.
    /// </summary>
    private async Task<EmergencyStopResult> StopAllLocomotivesAsync(
        EmergencyStopCommand command,
        DateTime timestamp,
        CancellationToken cancellationToken)
    {
        // Only locomotives that already have a non-deleted throttle session are stopped;
        // locomotives never driven here are not in this set.
        var query = _context.ThrottleSessions
            .Where(s => s.OrganizationId == command.OrganizationId && s.DeletedAt == null);

        // Without LayoutId the scope is the whole organization.
        if (command.LayoutId.HasValue)
        {
            // The layout's IDs are loaded first and then used as a Contains filter, which the
            // provider turns into an IN list over those IDs.
            var layoutRollingStockIds = await _context.LayoutEquipmentAssignments
                .Where(r => r.OrganizationId == command.OrganizationId && r.LayoutId == command.LayoutId.Value && r.DeletedAt == null)
                .Select(r => r.RollingStockId)
                .ToListAsync(cancellationToken);

            query = query.Where(s => layoutRollingStockIds.Contains(s.RollingStockId));
        }

        // The join with RollingStocks keeps only locomotive types; sessions for other rolling
        // stock are left untouched.
        var sessions = await query
            .Join(_context.RollingStocks,
                s => s.RollingStockId,
                r => r.Id,
                (s, r) => new { Session = s, Rolling = r })
            .Where(x => LocomotiveTypes.Contains(x.Rolling.Type))
            .ToListAsync(cancellationToken);

        // An empty set still counts as success with zero affected, so callers can tell "nothing to
        // stop" apart from a failure.
        if (!sessions.Any())
        {
            _logger.LogWarning(
                "No locomotives found to stop for organization {OrganizationId}, layout {LayoutId}",
                command.OrganizationId, command.LayoutId);

            return new EmergencyStopResult
            {
                Success = true,
                LocomotivesAffected = 0,
                Timestamp = timestamp
            };
        }

        var result = new EmergencyStopResult
        {
            Success = true,
            Timestamp = timestamp
        };

        foreach (var locoSession in sessions)
        {
            var rolling = locoSession.Rolling;
            var address = GetDccAddress(rolling);

            // A missing address skips this locomotive: its session is left unchanged and its
            // reporting mark, or the ID if that is null, goes into FailedLocomotives.
            if (string.IsNullOrEmpty(address))
            {
                result.FailedLocomotives.Add(rolling.ReportingMark ?? rolling.Id.ToString());
                continue;
            }

            // Send throttle command to UE5 via SignalR — UE5 executes JMRI E-Stop
            try
            {
                // The call is repeated once per locomotive with its own address, and failures
                // are swallowed, so LocomotivesAffected counts attempts rather than confirmed
                // stops.
                await _hubClient.EmergencyStopCommandSent(int.Parse(address));
            }
            catch { }

            result.LocomotivesAffected++;

            // Update throttle session
            locoSession.Session.UpdateThrottleState(0, "Stopped", timestamp);
        }

        // Persist state changes for locomotives that were successfully stopped
        try
        {
            // One save covers every session change, so a failure leaves all of them unsaved even
            // though the stops were already sent.
            await _context.SaveChangesAsync(cancellationToken);
        }
        catch (Exception saveEx)
        {
            _logger.LogError(saveEx, "Failed to persist E-Stop state changes to database for organization {OrganizationId}", command.OrganizationId);
            result.ErrorMessage = "Some locomotives stopped but state save failed. Database may be inconsistent.";
        }

        _logger.LogWarning(
            "EMERGENCY STOP completed: {Affected} locomotives affected, {Failed} failed",
            result.LocomotivesAffected, result.FailedLocomotives.Count);

        return result;
    }
}
