using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Validators;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.Hardware;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Throttle;

/// <summary>
/// Command to set locomotive speed and direction.
/// </summary>
public class SetThrottleCommand : ICommand<SetThrottleResult>, IPhysicalAffectingCommand
{
    /// <summary>Organization ID for authorization.</summary>
    public Guid OrganizationId { get; set; }

    public Guid? GetAffectedLayoutId() => LayoutId;

    /// <summary>Layout ID — required for UE5 SignalR broadcast group targeting.</summary>
    public Guid LayoutId { get; set; }

    /// <summary>Rolling stock ID (locomotive) to control.</summary>
    public Guid RollingStockId { get; set; }

    /// <summary>Desired speed (0-128 for DCC).</summary>
    public int Speed { get; set; }

    /// <summary>Direction: Forward or Reverse.</summary>
    public string Direction { get; set; } = "Forward";

    /// <summary>
    /// Client session ID for throttle ownership. Required to prevent conflicts.
    /// First command must acquire throttle, subsequent commands confirm ownership.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;
}

/// <summary>
/// Result of a set throttle operation.
/// </summary>
public class SetThrottleResult
{
    /// <summary>Whether the operation was successful.</summary>
    public bool Success { get; set; }

    /// <summary>Error message if failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Actual speed after the operation.</summary>
    public int ActualSpeed { get; set; }

    /// <summary>Actual direction after the operation.</summary>
    public string? ActualDirection { get; set; }

    /// <summary>Timestamp of the command.</summary>
    public DateTime Timestamp { get; set; }
}

/// <summary>
/// Handler for SetThrottleCommand.
/// EXECUTION PATH:
/// 1. Validates locomotive exists and belongs to organization
/// 2. Validates speed/direction values
/// 3. Sends throttle command to UE5 via SignalR broadcast group
/// 4. Updates ThrottleSession.ThrottleState
/// </summary>
public class SetThrottleCommandHandler : ICommandHandler<SetThrottleCommand, SetThrottleResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILayoutHubClient _hubClient;
    private readonly ILogger<SetThrottleCommandHandler> _logger;

    // Locomotive types that support throttle control
    private static readonly RollingStockType[] LocomotiveTypes =
    {
        RollingStockType.Locomotive,
        RollingStockType.DieselLocomotive,
        RollingStockType.SteamLocomotive,
        RollingStockType.ElectricLocomotive,
        RollingStockType.SwitchEngine
    };

    /// <summary>
    /// This upper bound is enforced together with the numeric parse below, and parsed addresses
    /// outside 0-10239 are rejected.
    /// </summary>
    private const int MaxDccAddress = 10239; // Maximum 4-digit DCC address

    public SetThrottleCommandHandler(
        IApplicationDbContext context,
        ILayoutHubClient hubClient,
        ILogger<SetThrottleCommandHandler> logger)
    {
        _context = context;
        _hubClient = hubClient;
        _logger = logger;
    }

    public async Task<SetThrottleResult> HandleAsync(SetThrottleCommand command, CancellationToken cancellationToken = default)
    {
        var timestamp = DateTime.UtcNow;

        // Validate SessionId is provided
        if (string.IsNullOrWhiteSpace(command.SessionId))
        {
            _logger.LogWarning(
                "SessionId is required for throttle command on locomotive {RollingStockId}",
                command.RollingStockId);

            return new SetThrottleResult
            {
                Success = false,
                ErrorMessage = "SessionId is required to prevent throttle conflicts",
                Timestamp = timestamp
            };
        }

        // Validate speed
        if (command.Speed < 0 || command.Speed > 128)
        {
            _logger.LogWarning(
                "Invalid speed {Speed} requested for locomotive {RollingStockId}",
                command.Speed, command.RollingStockId);

            return new SetThrottleResult
            {
                Success = false,
                ErrorMessage = "Speed must be between 0 and 128",
                Timestamp = timestamp
            };
        }

        // Validate direction
        if (!ThrottleDirections.IsValid(command.Direction))
        {
            _logger.LogWarning(
                "Invalid direction '{Direction}' requested for locomotive {RollingStockId}",
                command.Direction, command.RollingStockId);

            return new SetThrottleResult
            {
                Success = false,
                ErrorMessage = $"Direction must be one of: {string.Join(", ", ThrottleDirections.ValidInputValues)}",
                Timestamp = timestamp
            };
        }

        // Normalized direction is what gets stored and compared; the hub receives true only for
        // "Forward".
        var normalizedDirection = ThrottleDirections.Normalize(command.Direction);

        // Load locomotive with decoder info
        var locomotive = await _context.RollingStocks
            .FirstOrDefaultAsync(
                r => r.Id == command.RollingStockId &&
                     r.OrganizationId == command.OrganizationId &&
                     r.DeletedAt == null,
                cancellationToken);

        if (locomotive == null)
        {
            _logger.LogWarning(
                "Locomotive {RollingStockId} not found for organization {OrganizationId}",
                command.RollingStockId, command.OrganizationId);

            return new SetThrottleResult
            {
                Success = false,
                ErrorMessage = "Locomotive not found",
                Timestamp = timestamp
            };
        }

        // Verify it's a locomotive (not a non-powered unit)
        if (!IsLocomotive(locomotive.Type))
        {
            _logger.LogWarning(
                "Rolling stock {RollingStockId} is type {Type}, not a locomotive",
                command.RollingStockId, locomotive.Type);

            return new SetThrottleResult
            {
                Success = false,
                ErrorMessage = "This rolling stock is not a locomotive",
                Timestamp = timestamp
            };
        }

        // Check if throttle is acquired by another session
        var session = await _context.ThrottleSessions.FirstOrDefaultAsync(
            s => s.RollingStockId == command.RollingStockId && s.OrganizationId == command.OrganizationId && s.DeletedAt == null,
            cancellationToken);

        // Only a different, non-empty owner blocks the command; the same session continues with
        // the throttle it already holds.
        if (session != null && !string.IsNullOrEmpty(session.ThrottleAcquiredBy) &&
            session.ThrottleAcquiredBy != command.SessionId)
        {
            _logger.LogWarning(
                "Throttle for locomotive {RollingStockId} is already acquired by {AcquiredBy}, attempted access by {SessionId}",
                command.RollingStockId, session.ThrottleAcquiredBy, command.SessionId);

            return new SetThrottleResult
            {
                Success = false,
                ErrorMessage = "Throttle is in use by another session",
                Timestamp = timestamp
            };
        }

        // Get DCC address - prefer explicit DccAddress, fallback to JmriId
        var address = locomotive.DccAddress ?? locomotive.JmriId;
        if (string.IsNullOrEmpty(address))
        {
            _logger.LogWarning(
                "Locomotive {RollingStockId} has no DCC address or JMRI ID configured",
                command.RollingStockId);

            return new SetThrottleResult
            {
                Success = false,
                ErrorMessage = "Locomotive has no DCC address or JMRI ID configured",
                Timestamp = timestamp
            };
        }

        // Validate DCC address format and range
        if (!int.TryParse(address, out var dccAddressValue) || dccAddressValue < 0 || dccAddressValue > MaxDccAddress)
        {
            _logger.LogWarning(
                "Locomotive {RollingStockId} has invalid DCC address '{Address}'. Must be numeric 0-{MaxAddress}",
                command.RollingStockId, address, MaxDccAddress);

            return new SetThrottleResult
            {
                Success = false,
                ErrorMessage = $"Invalid DCC address '{address}'. Must be a number between 0 and {MaxDccAddress}",
                Timestamp = timestamp
            };
        }

        // Acquire throttle if not already acquired by this session
        var wasAlreadyAcquired = session != null && !string.IsNullOrEmpty(session.ThrottleAcquiredBy);

        // Only create session and acquire throttle if not already acquired
        if (!wasAlreadyAcquired)
        {
            if (session == null)
            {
                session = ThrottleSession.Create(command.RollingStockId, command.OrganizationId, command.SessionId, timestamp);
                await _context.ThrottleSessions.AddAsync(session, cancellationToken);
            }
            else
            {
                // An existing session with no owner is reused rather than duplicated, which keeps
                // one session row per locomotive.
                session.AcquireThrottle(command.SessionId, timestamp);
            }

            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogDebug(
                "Acquired throttle for locomotive {RollingStockId} by session {SessionId}",
                command.RollingStockId, command.SessionId);
        }

        // Send throttle command to UE5 via SignalR — UE5 is responsible for calling JMRI API
        _logger.LogInformation(
            "Broadcasting throttle command to UE5: Address={Address}, Speed={Speed}, Direction={Direction}",
            address, command.Speed, normalizedDirection);

        try
        {
            await _hubClient.ThrottleCommandSent(dccAddressValue, command.Speed, normalizedDirection == "Forward");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast throttle command for locomotive {RollingStockId}", command.RollingStockId);

            // If we just acquired the throttle, release it on failure
            if (!wasAlreadyAcquired && session != null)
            {
                session.Release(timestamp);
                await _context.SaveChangesAsync(cancellationToken);
            }

            return new SetThrottleResult
            {
                Success = false,
                ErrorMessage = $"UE5 broadcast failed: {ex.Message}",
                Timestamp = timestamp
            };
        }

        // Update throttle session
        session.UpdateThrottleState(command.Speed, normalizedDirection, timestamp);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Successfully set throttle for locomotive {RollingStockId}: Speed={Speed}, Direction={Direction}",
            command.RollingStockId, command.Speed, normalizedDirection);

        return new SetThrottleResult
        {
            Success = true,
            ActualSpeed = command.Speed,
            ActualDirection = normalizedDirection,
            Timestamp = timestamp
        };
    }

    private static bool IsLocomotive(RollingStockType type)
    {
        return LocomotiveTypes.Contains(type);
    }
}
