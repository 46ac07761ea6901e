/*
 * Resizes the grid of one switchboard panel for the current tenant. The handler finds the live
 * panel by id and tenant, passes the requested width and height to the panel's UpdateDimensions,
 * saves and returns true. A missing, foreign or soft-deleted panel yields false with nothing
 * saved.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class UpdateSwitchboardPanelDimensionsCommand : ICommand<bool>
{
    public Guid PanelId { get; set; }
    public int GridWidth { get; set; }
    public int GridHeight { get; set; }
}

public class UpdateSwitchboardPanelDimensionsCommandHandler : ICommandHandler<UpdateSwitchboardPanelDimensionsCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateSwitchboardPanelDimensionsCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(UpdateSwitchboardPanelDimensionsCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        var panel = await _context.SwitchboardPanels
            .FirstOrDefaultAsync(p => p.Id == command.PanelId && p.OrganizationId == tenantId && p.DeletedAt == null, cancellationToken);

        if (panel == null)
        {
            return false;
        }

        // Width and height reach UpdateDimensions unchanged; this handler does no range check of
        // its own.
        panel.UpdateDimensions(command.GridWidth, command.GridHeight);
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
