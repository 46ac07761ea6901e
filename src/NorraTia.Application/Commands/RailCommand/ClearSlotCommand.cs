/*
 * Clears one numbered slot of a layout's hardware connection within the caller's tenant and guards
 * the change with optimistic concurrency. The handler looks up the connection by layout, slot
 * number and tenant, ignoring soft-deleted rows. It compares the client's row version with the
 * stored one and clears the slot only when they match. The result separates a missing slot from a
 * concurrency conflict.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.RailCommand;

public class ClearSlotCommand : ICommand<ClearSlotResult>
{
    public Guid LayoutId { get; set; }
    public int SlotNumber { get; set; }
    /// <summary>
    /// This is the version the client last read; it is compared with the stored version before any
    /// change is made.
    /// </summary>
    public byte[]? RowVersion { get; set; }
    public string Source { get; set; } = "web";
}

public class ClearSlotResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Set only on a row version mismatch, so callers can tell "reload and retry" apart from a slot
    /// that does not exist.
    /// </summary>
    public bool Conflict { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ClearSlotCommandHandler : ICommandHandler<ClearSlotCommand, ClearSlotResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ClearSlotCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<ClearSlotResult> HandleAsync(ClearSlotCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        // Filtering on the tenant makes another organization's slot look the same as a missing
        // one.
        var connection = await _context.LayoutHardwareConnections
            .FirstOrDefaultAsync(c => c.LayoutId == command.LayoutId && c.SlotNumber == command.SlotNumber && c.OrganizationId == tenantId && c.DeletedAt == null, cancellationToken);
        
        if (connection == null) return new ClearSlotResult { Success = false, ErrorMessage = "Slot not found" };

        if (!SlotConcurrency.RowVersionMatches(command.RowVersion, connection.RowVersion))
            return new ClearSlotResult
            {
                Success = false,
                Conflict = true,
                ErrorMessage = "The slot was modified by another session. Reload and retry."
            };

        // The source tag, which defaults to "web", is passed on so the entity can record where the
        // clear came from.
        connection.ClearSlot(command.Source);
        await _context.SaveChangesAsync(cancellationToken);

        return new ClearSlotResult { Success = true };
    }
}
