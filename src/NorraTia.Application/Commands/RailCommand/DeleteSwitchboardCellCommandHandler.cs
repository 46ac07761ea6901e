/*
 * Soft-deletes one switchboard cell of the current tenant, returning false when no live matching
 * cell exists, and true after stamping its deletion time and saving.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class DeleteSwitchboardCellCommandHandler : ICommandHandler<DeleteSwitchboardCellCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public DeleteSwitchboardCellCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(DeleteSwitchboardCellCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        // The lookup requires the caller's tenant and a null DeletedAt, so a cell of another
        // organization, or a second delete of the same cell, yields false.
        var cell = await _context.SwitchboardCells
            .FirstOrDefaultAsync(c =>
                c.Id == command.CellId &&
                c.OrganizationId == tenantId &&
                c.DeletedAt == null,
                cancellationToken);

        if (cell is null)
        {
            return false;
        }

        // The row stays stored; only its UTC deletion stamp is set.
        cell.DeletedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
