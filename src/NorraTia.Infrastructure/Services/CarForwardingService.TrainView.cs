/*
 * Rebuilds a train as a view from its stored consist. Non-deleted consist rows are read in
 * position order and turned into units of a fresh train state. That state is then passed to the
 * view assembler with the organization and layout ids.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.Trains;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;
using NorraTia.Application.Services.RailCommand;

namespace NorraTia.Infrastructure.Services;

public partial class CarForwardingService : ICarForwardingService
{
    /// <summary>Build a TrainView from an existing train's consist.</summary>
    public async Task<TrainView> GetTrainViewAsync(
        Guid trainId, Guid organizationId, Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // Global query filters are skipped here, so soft-deleted rows are left out only by the
        // explicit DeletedAt check.
        var consistRows = await _context.TrainConsists
            .IgnoreQueryFilters()
            .Where(c => c.TrainId == trainId && c.DeletedAt == null)
            .OrderBy(c => c.Position)
            .Select(c => new { c.RollingStockId, c.IsLocomotive, c.Position })
            .ToListAsync(cancellationToken);

        var trainState = TrainState.Create(trainId, null);
        foreach (var c in consistRows)
        {
            // Each unit starts with zero weight; only identity, locomotive flag and position come
            // from storage.
            var unit = TrainUnit.Create(
                c.RollingStockId, c.IsLocomotive,
                0m, c.Position);
            trainState.AddUnit(unit, c.Position);
        }

        // A train with no consist rows still reaches the assembler, with an empty train state.
        return await _trainViewAssembler.AssembleAsync(organizationId, layoutId, trainState, cancellationToken);
    }
}
