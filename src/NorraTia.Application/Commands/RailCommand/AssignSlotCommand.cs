/*
 * Fills an existing hardware-connection slot of a layout with a driver, a connection string and
 * capability flags. The slot is found by layout, slot number and tenant, and soft-deleted slots
 * are skipped. Outcomes come back in an AssignSlotResult instead of exceptions: not found, a
 * row-version conflict, or success with the slot id. Only an existing slot is changed; this
 * handler never creates one.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class AssignSlotCommand : ICommand<AssignSlotResult>
{
    public Guid LayoutId { get; set; }
    public int SlotNumber { get; set; }
    /// <summary>
    /// String fields default to empty rather than null, so PopulateSlot always receives non-null
    /// text for these three.
    /// </summary>
    public string DriverType { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool CanTrackPower { get; set; }
    public bool CanLocoControl { get; set; }
    public bool CanTurnoutControl { get; set; }
    public bool CanDetection { get; set; }
    public bool CanSignalControl { get; set; }
    public bool CanRailCom { get; set; }
    public bool CanProgramming { get; set; }
    public bool IsPrimary { get; set; }
    /// <summary>
    /// Defaults to true, so a caller that leaves it unset gets a slot that auto-connects.
    /// </summary>
    public bool AutoConnect { get; set; } = true;
    public int SortOrder { get; set; }
    public string? DriverConfig { get; set; }
    /// <summary>
    /// Recorded on the slot through PopulateSlot; callers that do not set it are tagged "web".
    /// </summary>
    public string Source { get; set; } = "web";
    /// <summary>Optimistic concurrency token; null skips the guard (legacy callers).</summary>
    public byte[]? RowVersion { get; set; }
}

/// <summary>
/// The flags tell the caller how to react: Success means the slot was saved, and Conflict is set
/// only together with Success = false.
/// </summary>
public class AssignSlotResult
{
    /// <summary>
    /// False for both the not-found and the conflict paths; ErrorMessage then says which one
    /// occurred.
    /// </summary>
    public bool Success { get; set; }
    /// <summary>True when the slot was modified by another session since it was loaded.</summary>
    public bool Conflict { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? SlotId { get; set; }
}

public class AssignSlotCommandHandler : ICommandHandler<AssignSlotCommand, AssignSlotResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public AssignSlotCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<AssignSlotResult> HandleAsync(AssignSlotCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        // DeletedAt == null excludes soft-deleted slots, so assigning to a removed slot number
        // gives "Slot not found".
        var slot = await _context.LayoutHardwareConnections
            .FirstOrDefaultAsync(c =>
                c.LayoutId == command.LayoutId &&
                c.SlotNumber == command.SlotNumber &&
                c.OrganizationId == tenantId &&
                c.DeletedAt == null, cancellationToken);

        // Returns before the concurrency check, so a missing slot never reports Conflict.
        if (slot is null)
            return new AssignSlotResult { Success = false, ErrorMessage = "Slot not found" };

        // Guard: if a row-version token was supplied, bail out if another
        // session has modified this slot since it was loaded.
        if (!SlotConcurrency.RowVersionMatches(command.RowVersion, slot.RowVersion))
            return new AssignSlotResult { Success = false, Conflict = true, ErrorMessage = "The slot was modified by another session. Reload and retry." };

        // Every field is passed on each call, so any value the caller leaves at its default
        // (false, empty, true for AutoConnect) overwrites what the slot held.
        slot.PopulateSlot(
            driverType: command.DriverType,
            connectionString: command.ConnectionString,
            displayName: command.DisplayName,
            canTrackPower: command.CanTrackPower,
            canLocoControl: command.CanLocoControl,
            canTurnoutControl: command.CanTurnoutControl,
            canDetection: command.CanDetection,
            canSignalControl: command.CanSignalControl,
            canRailCom: command.CanRailCom,
            canProgramming: command.CanProgramming,
            isPrimary: command.IsPrimary,
            autoConnect: command.AutoConnect,
            sortOrder: command.SortOrder,
            driverConfig: command.DriverConfig,
            source: command.Source);

        // Runs only after both guards pass; nothing is written on the failure paths.
        await _context.SaveChangesAsync(cancellationToken);

        return new AssignSlotResult { Success = true, SlotId = slot.Id };
    }
}
