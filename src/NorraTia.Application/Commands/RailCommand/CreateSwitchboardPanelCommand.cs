/*
 * Creates one switchboard panel for the current tenant from the command's layout, name, index and
 * grid settings, then returns the panel's id after saving. When the client sends no PanelId,
 * Guid.Empty is passed to SwitchboardPanel.Create in its place.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class CreateSwitchboardPanelCommand : ICommand<Guid>
{
    /// <summary>Optional client-supplied ID for offline-first sync.</summary>
    public Guid? PanelId { get; set; }
    public Guid LayoutId { get; set; }
    public int Index { get; set; }
    public string Name { get; set; } = "Main";
    /// <summary>
    /// If the client leaves these unset, the defaults give an 80 by 40 grid with a cell size of 80.
    /// </summary>
    public int GridWidth { get; set; } = 80;
    public int GridHeight { get; set; } = 40;
    public short CellSize { get; set; } = 80;
}

public class CreateSwitchboardPanelCommandHandler : ICommandHandler<CreateSwitchboardPanelCommand, Guid>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public CreateSwitchboardPanelCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Guid> HandleAsync(CreateSwitchboardPanelCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        var panel = SwitchboardPanel.Create(
            layoutId: command.LayoutId,
            organizationId: tenantId,
            name: command.Name,
            index: command.Index,
            gridWidth: command.GridWidth,
            gridHeight: command.GridHeight,
            cellSize: command.CellSize,
            panelId: command.PanelId ?? Guid.Empty);

        // The panel is stored only once SaveChangesAsync completes. No check on Index or Name
        // against other panels is made here.
        _context.SwitchboardPanels.Add(panel);
        await _context.SaveChangesAsync(cancellationToken);

        return panel.Id;
    }
}
