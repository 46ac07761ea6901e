/*
 * Advances a switchboard cell's orientation by one step within the current tenant, wrapping after
 * eight positions. The cell is found by id, tenant and non-deleted state. A miss returns false;
 * otherwise the new orientation is set and saved, and true is returned.
 */
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class RotateSwitchboardCellCommand : ICommand<bool>
{
    public Guid CellId { get; set; }
}

public class RotateSwitchboardCellCommandHandler : ICommandHandler<RotateSwitchboardCellCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public RotateSwitchboardCellCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(RotateSwitchboardCellCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        
        var cell = await _context.SwitchboardCells
            .FirstOrDefaultAsync(c => c.Id == command.CellId && c.OrganizationId == tenantId && c.DeletedAt == null, cancellationToken);
            
        if (cell == null) return false;

        // Modulo 8 keeps the value in 0–7: orientation 7 becomes 0, and 3 becomes 4.
        var nextOrientation = (byte)((cell.Orientation + 1) % 8);
        cell.SetOrientation(nextOrientation);

        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
