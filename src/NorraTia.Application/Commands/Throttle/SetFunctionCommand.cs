using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Throttle;

/// <summary>
/// Command to set a function (F0-F28) on a locomotive decoder.
/// </summary>
public class SetFunctionCommand : ICommand<SetFunctionResult>, IPhysicalAffectingCommand
{
    /// <summary>Organization ID for authorization.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Exposes the layout so shared pipeline code handling IPhysicalAffectingCommand can find which
    /// layout this command affects.
    /// </summary>
    public Guid? GetAffectedLayoutId() => LayoutId;

    /// <summary>Layout ID — required for UE5 SignalR broadcast group targeting.</summary>
    public Guid LayoutId { get; set; }

    /// <summary>Rolling stock ID (locomotive) to control.</summary>
    public Guid RollingStockId { get; set; }

    /// <summary>Function number (0-28).</summary>
    public int FunctionNumber { get; set; }

    /// <summary>Whether to turn the function on (true) or off (false).</summary>
    public bool IsOn { get; set; }

    /// <summary>Whether this is a momentary action (true) or persistent toggle (false).</summary>
    public bool IsMomentary { get; set; } = false;

    /// <summary>
    /// Client session ID for throttle ownership. Required to prevent conflicts.
    /// Functions should only be set through the active throttle session.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;
}

/// <summary>
/// Result of a set function operation.
/// </summary>
public class SetFunctionResult
{
    /// <summary>Whether the operation was successful.</summary>
    public bool Success { get; set; }

    /// <summary>Error message if failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Function number that was set.</summary>
    public int FunctionNumber { get; set; }

    /// <summary>Function state after the command (on/off).</summary>
    public bool IsOn { get; set; }

    /// <summary>Function label/name (e.g., "Bell", "Horn").</summary>
    public string? FunctionLabel { get; set; }

    /// <summary>Timestamp of the command.</summary>
    public DateTime Timestamp { get; set; }
}

/// <summary>
/// Handler for SetFunctionCommand.
/// EXECUTION PATH:
/// 1. Validates locomotive exists and belongs to organization
/// 2. Validates requested function number is within decoder capability
/// 3. Sends function command to UE5 via SignalR broadcast group
/// 4. Updates ThrottleSession.FunctionsState
/// </summary>
public class SetFunctionCommandHandler : ICommandHandler<SetFunctionCommand, SetFunctionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILayoutHubClient _hubClient;
    private readonly ILogger<SetFunctionCommandHandler> _logger;

    // Maximum function number per DCC standard (F0-F28)
    private const int MaxFunctionNumber = 28;

    // Locomotive types that support function control
    private static readonly RollingStockType[] LocomotiveTypes =
    {
        RollingStockType.Locomotive,
        RollingStockType.DieselLocomotive,
        RollingStockType.SteamLocomotive,
        RollingStockType.ElectricLocomotive,
        RollingStockType.SwitchEngine
    };

    public SetFunctionCommandHandler(
        IApplicationDbContext context,
        ILayoutHubClient hubClient,
        ILogger<SetFunctionCommandHandler> logger)
    {
        _context = context;
        _hubClient = hubClient;
        _logger = logger;
    }

    public async Task<SetFunctionResult> HandleAsync(SetFunctionCommand command, CancellationToken cancellationToken = default)
    {
        var timestamp = DateTime.UtcNow;

        // Validate SessionId is provided
        if (string.IsNullOrWhiteSpace(command.SessionId))
        {
            _logger.LogWarning(
                "SessionId is required for function command on locomotive {RollingStockId}",
                command.RollingStockId);

            return new SetFunctionResult
            {
                Success = false,
                ErrorMessage = "SessionId is required to prevent throttle conflicts",
                Timestamp = timestamp
            };
        }

        // Validate function number
        if (command.FunctionNumber < 0 || command.FunctionNumber > MaxFunctionNumber)
        {
            _logger.LogWarning(
                "Invalid function number {FunctionNumber} requested for locomotive {RollingStockId}. Must be 0-{Max}",
                command.FunctionNumber, command.RollingStockId, MaxFunctionNumber);

            return new SetFunctionResult
            {
                Success = false,
                ErrorMessage = $"Function number must be between 0 and {MaxFunctionNumber}",
                Timestamp = timestamp
            };
        }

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

            return new SetFunctionResult
            {
                Success = false,
                ErrorMessage = "Locomotive not found",
                Timestamp = timestamp
            };
        }

        // Verify it's a locomotive
        if (!IsLocomotive(locomotive.Type))
        {
            _logger.LogWarning(
                "Rolling stock {RollingStockId} is type {Type}, not a locomotive",
                command.RollingStockId, locomotive.Type);

            return new SetFunctionResult
            {
                Success = false,
                ErrorMessage = "This rolling stock is not a locomotive",
                Timestamp = timestamp
            };
        }

        // Check decoder capability (if configured)
        var decoderConfig = await _context.DecoderConfigurations
            .FirstOrDefaultAsync(
                dc => dc.RollingStockId == command.RollingStockId &&
                      dc.OrganizationId == command.OrganizationId &&
                      dc.DeletedAt == null,
                cancellationToken);

        // With no decoder configuration the limit stays at 28; a configured limit can only narrow
        // the range, since values above 28 were already rejected.
        var maxFunction = decoderConfig?.MaxFunctionNumber ?? MaxFunctionNumber;

        if (command.FunctionNumber > maxFunction)
        {
            _logger.LogWarning(
                "Function F{FunctionNumber} exceeds decoder max F{MaxFunction} for locomotive {RollingStockId}",
                command.FunctionNumber, maxFunction, command.RollingStockId);

            return new SetFunctionResult
            {
                Success = false,
                ErrorMessage = $"This decoder only supports F0-F{maxFunction}",
                Timestamp = timestamp
            };
        }

        // Check if throttle is acquired by another session
        var session = await _context.ThrottleSessions.FirstOrDefaultAsync(
            s => s.RollingStockId == command.RollingStockId && s.OrganizationId == command.OrganizationId && s.DeletedAt == null,
            cancellationToken);

        // An owner only blocks other sessions; a session with an empty owner lets any caller
        // through without taking ownership.
        if (session != null && !string.IsNullOrEmpty(session.ThrottleAcquiredBy) &&
            session.ThrottleAcquiredBy != command.SessionId)
        {
            _logger.LogWarning(
                "Throttle for locomotive {RollingStockId} is already acquired by {AcquiredBy}, attempted function access by {SessionId}",
                command.RollingStockId, session.ThrottleAcquiredBy, command.SessionId);

            return new SetFunctionResult
            {
                Success = false,
                ErrorMessage = "Throttle is in use by another session",
                Timestamp = timestamp
            };
        }

        // Get DCC address
        var address = locomotive.DccAddress ?? locomotive.JmriId;
        if (string.IsNullOrEmpty(address))
        {
            _logger.LogWarning(
                "Locomotive {RollingStockId} has no DCC address or JMRI ID configured",
                command.RollingStockId);

            return new SetFunctionResult
            {
                Success = false,
                ErrorMessage = "Locomotive has no DCC address configured",
                Timestamp = timestamp
            };
        }

        // Get function label from decoder config
        var functionLabel = GetFunctionLabel(decoderConfig?.FunctionLabelsJson, command.FunctionNumber);

        // When no label is configured the function is reported as "F" plus its number, for example
        // "F5".
        _logger.LogInformation(
            "Setting F{FunctionNumber}={IsOn} for locomotive {Address} (Label: {Label})",
            command.FunctionNumber, command.IsOn, address, functionLabel ?? $"F{command.FunctionNumber}");

        // Send function command to UE5 via SignalR — broadcast group routing resolves target machine
        try
        {
            await _hubClient.FunctionCommandSent(int.Parse(address), command.FunctionNumber, command.IsOn);
        }
        catch (Exception ex)
        {
            // A broadcast failure returns before any database write, so the stored function state
            // only changes after a send that did not throw.
            return new SetFunctionResult
            {
                Success = false,
                ErrorMessage = $"UE5 broadcast failed: {ex.Message}",
                Timestamp = timestamp
            };
        }

        // Update throttle session
        if (session == null)
        {
            // A new session makes the caller its owner, so setting a function can claim an idle
            // locomotive.
            session = ThrottleSession.Create(command.RollingStockId, command.OrganizationId, command.SessionId, timestamp);
            await _context.ThrottleSessions.AddAsync(session, cancellationToken);
        }

        // The function state is saved whether IsMomentary is set or not; this handler never reads
        // that flag.
        session.UpdateFunctionState(command.FunctionNumber, command.IsOn, timestamp);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogDebug(
            "Successfully set F{FunctionNumber}={IsOn} for locomotive {RollingStockId}",
            command.FunctionNumber, command.IsOn, command.RollingStockId);

        return new SetFunctionResult
        {
            Success = true,
            FunctionNumber = command.FunctionNumber,
            IsOn = command.IsOn,
            FunctionLabel = functionLabel ?? $"F{command.FunctionNumber}",
            Timestamp = timestamp
        };
    }

    private static bool IsLocomotive(RollingStockType type)
    {
        return LocomotiveTypes.Contains(type);
    }

    /// <summary>
    /// Gets the human-readable label for a function from the JSON configuration.
    /// </summary>
    private static string? GetFunctionLabel(string? functionLabelsJson, int functionNumber)
    {
        if (string.IsNullOrEmpty(functionLabelsJson))
            return null;

        try
        {
            // Keys are function numbers as decimal strings, so {"2":"Bell"} labels F2 as "Bell".
            var labels = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(functionLabelsJson);
            if (labels != null && labels.TryGetValue(functionNumber.ToString(), out var label))
            {
                return label;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Ignore malformed JSON
        }

        return null;
    }
}
