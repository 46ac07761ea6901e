/*
 * Moves a switchboard cell to a new column and row, after checking that its target rectangle
 * overlaps no other live cell on the same panel and band. Cells listed as moving in the same drag
 * are left out of that check. An unknown cell returns false, an overlap throws, and otherwise the
 * move is saved and true is returned.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Exceptions;
using NorraTia.SharedKernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Commands.RailCommand;

public class MoveSwitchboardCellCommand : ICommand<bool>
{
    public Guid CellId { get; set; }
    public int NewCol { get; set; }
    public int NewRow { get; set; }
    /// <summary>
    /// These are the other cells moving in the same drag. They are skipped in the overlap test, and
    /// the empty default means a lone move is checked against every cell.
    /// </summary>
    public List<Guid> MovingCellIds { get; set; } = new();
}

public class MoveSwitchboardCellCommandHandler : ICommandHandler<MoveSwitchboardCellCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public MoveSwitchboardCellCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(MoveSwitchboardCellCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        var cell = await _context.SwitchboardCells
            .FirstOrDefaultAsync(c => c.Id == command.CellId && c.OrganizationId == tenantId && c.DeletedAt == null, cancellationToken);

        if (cell == null)
            return false;

        // Multi-cell drag check
        var spanWidth = Math.Max(1, cell.SpanWidth);
        // A span of zero or less counts as 1, matching how the query treats every other cell's
        // span.
        var spanHeight = Math.Max(1, cell.SpanHeight);
        // This is a half-open overlap test on both axes. For example, a cell at column 3 with
        // width 2 covers columns 3 and 4, so a width-1 target at NewCol 4 collides (4 < 5 and 5 >
        // 3), while NewCol 5 does not (5 < 5 is false).
        bool isOccupied = await _context.SwitchboardCells.AnyAsync(c =>
            c.PanelId == cell.PanelId &&
            c.OrganizationId == tenantId &&
            c.Band == cell.Band &&
            command.NewCol < c.Col + (c.SpanWidth > 0 ? c.SpanWidth : 1) &&
            (command.NewCol + spanWidth) > c.Col &&
            command.NewRow < c.Row + (c.SpanHeight > 0 ? c.SpanHeight : 1) &&
            (command.NewRow + spanHeight) > c.Row &&
            c.Id != cell.Id &&
            !command.MovingCellIds.Contains(c.Id) &&
            c.DeletedAt == null, cancellationToken);

        if (isOccupied)
        {
            // Throwing here means MoveTo and SaveChanges never run, so the cell keeps its old
            // position.
            throw new BusinessRuleViolationException("CellPositionOccupied", $"Target position ({command.NewCol}, {command.NewRow}) is occupied on band {cell.Band}");
        }

        cell.MoveTo(command.NewCol, command.NewRow);
        await _context.SaveChangesAsync(cancellationToken);

        return true;
    }
}
