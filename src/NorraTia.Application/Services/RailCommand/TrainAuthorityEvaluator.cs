/*
 * Decides whether a train may follow a route path by checking every block node on that path that
 * declares a required train description. It indexes the snapshot's live nodes, collects the
 * declared blocks in path order, checks that the train exists in the organization and layout and
 * is not soft-deleted, and rebuilds the train's consist into a TrainState. The assembler turns
 * that state into a view, which the gating service judges against each declared block in turn. The
 * first refusal becomes a denial naming that block. When data is missing (no train id, empty path,
 * no declared blocks, or no matching train), the result is a permit, not a denial.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.ConfigJson;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Services.RailCommand;

public sealed class TrainAuthorityEvaluator : ITrainAuthorityEvaluator
{
    private readonly IApplicationDbContext _context;
    private readonly ITrainViewAssembler _assembler;
    private readonly ITrainGatingService _gating;

    public TrainAuthorityEvaluator(
        IApplicationDbContext context,
        ITrainViewAssembler assembler,
        ITrainGatingService gating)
    {
        _context = context;
        _assembler = assembler;
        _gating = gating;
    }

    public async Task<TrainBlockAuthorityResult> EvaluateBlockPathAsync(
        Guid organizationId,
        Guid layoutId,
        Guid trainId,
        IReadOnlyList<Guid> routeNodePath,
        DerivedGraphSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(routeNodePath);
        ArgumentNullException.ThrowIfNull(snapshot);

        // An empty train id or an empty path permits straight away, before any snapshot or
        // database work.
        if (trainId == Guid.Empty || routeNodePath.Count == 0)
        {
            return TrainBlockAuthorityResult.Permit;
        }

        // Indexed node map so we can resolve path → node entities cheaply.
        var nodesById = new Dictionary<Guid, Domain.Entities.RailCommand.LayoutGraphNode>();
        foreach (var n in snapshot.LiveNodes)
        {
            // If the snapshot repeats a node id, the later node overwrites the earlier one.
            nodesById[n.Id] = n;
        }

        // Walk the path and pull the declared train id off each block node.
        var declared = new List<(Guid BlockId, Guid TrainId)>();
        foreach (var nodeId in routeNodePath)
        {
            // Path ids that are not among the snapshot's live nodes are skipped without error.
            if (!nodesById.TryGetValue(nodeId, out var node))
            {
                continue;
            }
            if (node.NodeType != GraphNodeType.Block)
            {
                continue;
            }
            var declaredOnBlock = TrainDescriptionConfig.Read(node.ConfigJson);
            if (declaredOnBlock is null)
            {
                continue;
            }
            declared.Add((nodeId, declaredOnBlock.Value));
        }

        // Paths with no declaring blocks return here, so the database queries below run only when
        // some block has a requirement.
        if (declared.Count == 0)
        {
            return TrainBlockAuthorityResult.Permit;
        }

        // Load the train and its consist once — every block on the path
        // gets the same TrainView evaluated against its own
        // RequiredTrainDescriptionId.
        var train = await _context.Trains
            .IgnoreQueryFilters()
            .AnyAsync(
                t => t.Id == trainId
                     && t.OrganizationId == organizationId
                     && t.LayoutId == layoutId
                     && t.DeletedAt == null,
                cancellationToken)
            .ConfigureAwait(false);

        // A train that belongs to another organization or layout, or is soft-deleted, is permitted
        // rather than denied.
        if (!train)
        {
            return TrainBlockAuthorityResult.Permit;
        }

        // Query filters are bypassed, so the soft-delete check is explicit here, and organization
        // scoping relies on the train check above.
        var consistRows = await _context.TrainConsists
            .IgnoreQueryFilters()
            .Where(c => c.TrainId == trainId && c.DeletedAt == null)
            .OrderBy(c => c.Position)
            .Select(c => new
            {
                c.RollingStockId,
                c.IsLocomotive,
                c.Position,
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var state = TrainState.Create(trainId);
        foreach (var row in consistRows)
        {
            state.AddUnit(
                TrainUnit.Create(row.RollingStockId, row.IsLocomotive, 0m, row.Position),
                row.Position);
        }

        var trainView = await _assembler.AssembleAsync(organizationId, layoutId, state, cancellationToken)
            .ConfigureAwait(false);

        // Blocks are checked one at a time in path order, so the earliest refusing block is
        // reported. For a path A, B, C where B and C both refuse, the denial names B and C is
        // never queried.
        foreach (var (blockId, requiredTrainDescriptionId) in declared)
        {
            var allowed = await _gating.IsPermittedAsync(
                organizationId,
                layoutId,
                requiredTrainDescriptionId,
                trainView,
                cancellationToken).ConfigureAwait(false);

            if (!allowed)
            {
                return new TrainBlockAuthorityResult(
                    Permitted: false,
                    DeniedAtNodeId: blockId,
                    RequiredTrainDescriptionId: requiredTrainDescriptionId);
            }
        }

        return TrainBlockAuthorityResult.Permit;
    }
}
