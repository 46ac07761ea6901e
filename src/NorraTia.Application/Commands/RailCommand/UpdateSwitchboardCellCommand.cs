/*
 * Applies edits to one switchboard cell of the current tenant and saves them. It returns false
 * when no live cell with that id exists. Name, DCC address, track class and config are handed to
 * the cell on every call. The graph link and geometry fields are applied only when supplied.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class UpdateSwitchboardCellCommand : ICommand<bool>
{
    public Guid CellId { get; set; }
    public string? Name { get; set; }
    public int? DccAddress { get; set; }
    public OperationalTrackClass? TrackClass { get; set; }
    public string? ConfigJson { get; set; }
    
    // Graph Integration
    public Guid? GraphNodeId { get; set; }
    /// <summary>
    /// Separates leaving the graph link alone from setting it to GraphNodeId; with this true and
    /// GraphNodeId null, null is passed to SetGraphNodeId.
    /// </summary>
    public bool UpdateGraphNodeId { get; set; }

    // Geometry Integration
    public byte? Orientation { get; set; }
    public int? SpanWidth { get; set; }
    public int? SpanHeight { get; set; }
    public bool? IsBlockSegment { get; set; }
    public short? Elevation { get; set; }
    public short? ZIndex { get; set; }
}

public class UpdateSwitchboardCellCommandHandler : ICommandHandler<UpdateSwitchboardCellCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateSwitchboardCellCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(UpdateSwitchboardCellCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        var cell = await _context.SwitchboardCells
            .FirstOrDefaultAsync(c => c.Id == command.CellId && c.OrganizationId == tenantId && c.DeletedAt == null, cancellationToken);

        if (cell == null)
        {
            return false;
        }

        // These four setters run even when the command's value is null; only the fields below are
        // guarded.
        cell.SetName(command.Name);
        cell.SetDccAddress(command.DccAddress);
        cell.SetTrackClass(command.TrackClass);
        cell.SetConfig(command.ConfigJson);

        if (command.UpdateGraphNodeId)
        {
            cell.SetGraphNodeId(command.GraphNodeId);
        }

        if (command.Orientation.HasValue)
        {
            cell.SetOrientation(command.Orientation.Value);
        }

        // Span needs both dimensions: a width sent without a height, or the reverse, is ignored.
        if (command.SpanWidth.HasValue && command.SpanHeight.HasValue)
        {
            cell.SetSpan(command.SpanWidth.Value, command.SpanHeight.Value);
        }

        if (command.IsBlockSegment.HasValue)
        {
            cell.SetIsBlockSegment(command.IsBlockSegment.Value);
        }

        if (command.Elevation.HasValue)
        {
            cell.SetElevation(command.Elevation.Value);
        }

        if (command.ZIndex.HasValue)
        {
            cell.SetZIndex(command.ZIndex.Value);
        }

        // One save covers every setter above, so the edits are stored together.
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
