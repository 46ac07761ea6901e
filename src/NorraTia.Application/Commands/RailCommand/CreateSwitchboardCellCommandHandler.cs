/*
 * Adds a switchboard cell to a panel, or brings a soft-deleted cell back when the command carries
 * that cell's id, then saves everything in one call. It first rejects any placement whose
 * rectangle overlaps a live cell on the same panel, tenant and band. It then applies the optional
 * settings and, when asked, marks the ground-band cells under a multi-cell span as block segments.
 * Every change tracked here is written by the single SaveChangesAsync at the end, so if that call
 * fails, neither the cell nor the flags are stored.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Exceptions;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class CreateSwitchboardCellCommandHandler : ICommandHandler<CreateSwitchboardCellCommand, Guid>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public CreateSwitchboardCellCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Guid> HandleAsync(CreateSwitchboardCellCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        // Spans below 1 are treated as 1 for the overlap test only; the span stored later comes
        // from the command values as given.
        var spanWidth = Math.Max(1, command.SpanWidth);
        var spanHeight = Math.Max(1, command.SpanHeight);
        // Overlap uses half-open ranges, and a stored span of zero or less counts as 1. Example: a
        // cell at Col 3 with SpanWidth 2 covers columns 3 and 4. A new cell at Col 4 clashes
        // because 4 < 5 and 5 > 3, while one at Col 5 does not because 5 < 5 fails. Cells on other
        // bands never clash.
        var conflictExists = await _context.SwitchboardCells
            .AnyAsync(c =>
                c.PanelId == command.PanelId
                && c.OrganizationId == tenantId
                && c.Band == command.Band
                && command.Col < c.Col + (c.SpanWidth > 0 ? c.SpanWidth : 1)
                && command.Col + spanWidth > c.Col
                && command.Row < c.Row + (c.SpanHeight > 0 ? c.SpanHeight : 1)
                && command.Row + spanHeight > c.Row
                && c.DeletedAt == null,
                cancellationToken);

        if (conflictExists)
            throw new BusinessRuleViolationException(
                "CellPositionOccupied",
                $"Cell position ({command.Col}, {command.Row}) is already occupied on band {command.Band}");

        // Redo and an undone delete create a cell again under its old id: its soft-deleted row comes back.
        var deleted = command.CellId is { } cellId && cellId != Guid.Empty
            ? await _context.SwitchboardCells.IgnoreQueryFilters().FirstOrDefaultAsync(
                c => c.Id == cellId && c.OrganizationId == tenantId && c.DeletedAt != null, cancellationToken)
            : null;
        // A restored cell takes the new position and orientation, but its band, elevation, element
        // type and z-index stay as stored on the old row.
        deleted?.MoveTo(command.Col, command.Row);
        deleted?.SetOrientation(command.Orientation);

        var cell = deleted ?? SwitchboardCell.Create(
            panelId: command.PanelId,
            organizationId: tenantId,
            col: command.Col,
            row: command.Row,
            band: command.Band,
            elevation: command.Elevation,
            elementTypeId: command.ElementTypeId,
            orientation: command.Orientation,
            zIndex: command.ZIndex);

        // For a new cell this applies the client id; for a restored cell it sets the id the row
        // already has.
        if (command.CellId.HasValue && command.CellId.Value != Guid.Empty)
        {
            cell.OverrideId(command.CellId.Value);
        }

        if (command.Name is not null)
            cell.SetName(command.Name);
        if (command.DccAddress.HasValue)
            cell.SetDccAddress(command.DccAddress);
        // SetSpan receives the raw command values and is called only when either value exceeds 1,
        // so otherwise a restored cell keeps its old span.
        if (command.SpanWidth > 1 || command.SpanHeight > 1)
            cell.SetSpan(command.SpanWidth, command.SpanHeight);
        if (command.IsBlockSegment)
            cell.SetIsBlockSegment(true);
        if (command.ConfigJson is not null)
            cell.SetConfig(command.ConfigJson);
        if (command.TrackClass.HasValue)
            cell.SetTrackClass(command.TrackClass);
        if (command.GraphNodeId.HasValue)
            cell.SetGraphNodeId(command.GraphNodeId);

        // A restored row is already tracked from the lookup, so clearing DeletedAt updates it;
        // only a brand-new cell is added.
        if (deleted is not null)
            deleted.DeletedAt = null;
        else
            _context.SwitchboardCells.Add(cell);

        // Fresh-cell block-segment flag: the underlying filler cells aren't loaded in context yet.
        if (command.FlagUnderlyingAsBlockSegment && (command.SpanWidth > 1 || command.SpanHeight > 1))
        {
            // A vertical span takes precedence. When SpanHeight is above 1, only column Col is
            // matched over the covered rows; otherwise row Row is matched over the covered
            // columns. Example: Col 10, Row 4, SpanWidth 3 and SpanHeight 1 flag the live ground
            // cells at row 4, columns 10 to 12.
            var underlyingCells = await _context.SwitchboardCells
                .Where(c => c.PanelId == command.PanelId
                    && c.OrganizationId == tenantId
                    && c.Band == SwitchboardBand.Ground
                    && ((command.SpanHeight > 1)
                        ? c.Col == command.Col && c.Row >= command.Row && c.Row < command.Row + command.SpanHeight
                        : c.Row == command.Row && c.Col >= command.Col && c.Col < command.Col + command.SpanWidth)
                    && c.DeletedAt == null)
                .ToListAsync(cancellationToken);

            foreach (var underlying in underlyingCells)
            {
                underlying.SetIsBlockSegment(true);
            }
        }

        await _context.SaveChangesAsync(cancellationToken);

        // For a restored cell this is the id given in the command.
        return cell.Id;
    }
}
