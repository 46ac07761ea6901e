using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Applies a driver config to one layout slot, guarded by the caller's RowVersion so a stale edit
/// is refused rather than silently overwriting.
/// </summary>
public class SetSlotDriverConfigCommandHandler : ICommandHandler<SetSlotDriverConfigCommand, SetSlotDriverConfigResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public SetSlotDriverConfigCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<SetSlotDriverConfigResult> HandleAsync(SetSlotDriverConfigCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        // Only a live slot in the current tenant matches; a slot in another organization or a
        // soft-deleted one reports "Slot not found", the same as a missing one.
        var slot = await _context.LayoutHardwareConnections
            .FirstOrDefaultAsync(c => c.LayoutId == command.LayoutId
                                    && c.SlotNumber == command.SlotNumber
                                    && c.OrganizationId == tenantId
                                    && c.DeletedAt == null, cancellationToken);

        if (slot == null)
        {
            return new SetSlotDriverConfigResult { Success = false, ErrorMessage = "Slot not found" };
        }

        // A command without a RowVersion skips this check. A stale one returns Conflict and leaves
        // the slot unchanged.
        if (!SlotConcurrency.RowVersionMatches(command.RowVersion, slot.RowVersion))
        {
            return new SetSlotDriverConfigResult
            {
                Success = false,
                Conflict = true,
                ErrorMessage = "The slot was modified by another session. Reload and retry.",
            };
        }

        slot.SetDriverConfig(command.DriverConfig, command.Source);
        await _context.SaveChangesAsync(cancellationToken);
        return new SetSlotDriverConfigResult { Success = true };
    }
}
