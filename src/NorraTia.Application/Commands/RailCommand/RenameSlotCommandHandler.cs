using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Cheap rename: does NOT close or recreate the driver - we just update the
/// SlotName on the persisted row.
/// </summary>
public class RenameSlotCommand : ICommand<RenameSlotResult>
{
    public Guid LayoutId { get; set; }
    public int SlotNumber { get; set; }
    public string Name { get; set; } = null!;

    /// <summary>
    /// Optimistic-concurrency token: the operator's view of the row at edit time.
    /// Compared against the live row version; a mismatch means the
    /// slot was changed by another session (another operator or another tab of
    /// the same app) and the handler performs nothing.
    /// </summary>
    public byte[] RowVersion { get; set; } = null!;
}

public class RenameSlotResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public bool Conflict { get; set; }
}

public class RenameSlotCommandHandler : ICommandHandler<RenameSlotCommand, RenameSlotResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public RenameSlotCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<RenameSlotResult> HandleAsync(
        RenameSlotCommand command,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        // Slots are addressed by layout and slot number, not by connection id, within the current
        // tenant and excluding soft-deleted rows.
        var connection = await _context.LayoutHardwareConnections
            .FirstOrDefaultAsync(c => c.LayoutId == command.LayoutId
                && c.SlotNumber == command.SlotNumber
                && c.OrganizationId == tenantId
                && c.DeletedAt == null, cancellationToken);

        if (connection is null)
            return new RenameSlotResult { Success = false, ErrorMessage = "Slot not found" };

        // A stale token returns Conflict set to true and writes nothing, so the caller can tell a
        // concurrent edit apart from a missing slot.
        if (!SlotConcurrency.RowVersionMatches(command.RowVersion, connection.RowVersion))
        {
            return new RenameSlotResult
            {
                Success = false,
                Conflict = true,
                ErrorMessage = "The slot was modified by another session. Reload and retry."
            };
        }

        // Only the stored name changes here; no driver is closed or recreated.
        connection.Rename(command.Name);
        await _context.SaveChangesAsync(cancellationToken);
        return new RenameSlotResult { Success = true };
    }
}
