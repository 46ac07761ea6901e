/*
 * Collects, for the current tenant, the non-deleted train descriptions of one layout and lookup
 * tables of surviving train ids, rolling stock ids, group ids and layout node values, then hands
 * them to TrainDescriptionReferenceValidator and returns its result unchanged. Every query filters
 * by the tenant's organization and excludes soft-deleted rows, so a record that is deleted or
 * belongs to another organization is absent from the lookups. Only the train list and the node
 * rows are limited to the queried layout. The id sets span the whole organization.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.ConfigJson;
using NorraTia.Domain.RailCommand.Trains;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Read-only pre-flight check that the train descriptions on a layout still
/// reference existing rolling stock, groups, trains and layout nodes. Reports
/// a finding for each reference that no longer resolves against the current
/// org/layout data. Writes nothing.
/// </summary>
public class ValidateTrainDescriptionReferencesQueryHandler
    : IQueryHandler<ValidateTrainDescriptionReferencesQuery, IReadOnlyList<TrainDescriptionReferenceFinding>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ValidateTrainDescriptionReferencesQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<IReadOnlyList<TrainDescriptionReferenceFinding>> HandleAsync(
        ValidateTrainDescriptionReferencesQuery query, CancellationToken cancellationToken = default)
    {
        var orgNullable = _tenantService.CurrentTenantId;
        // Without a usable tenant id nothing is queried and an empty list is returned, which looks
        // the same as a layout with no findings.
        if (orgNullable is null || orgNullable == Guid.Empty)
            return [];
        var org = orgNullable.Value;

        // Entries and PatternLines are loaded because the reference validator walks them.
        var trains = await _context.TrainDescriptions
            .Include(d => d.Entries)
            .Include(d => d.PatternLines)
            .Where(d => d.LayoutId == query.LayoutId && d.OrganizationId == org && d.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Spans every layout of the organization, so a reference can resolve to a train on another
        // layout, and the validator receives that train's layout id alongside query.LayoutId.
        var trainIdToLayoutId = await _context.TrainDescriptions
            .Where(d => d.OrganizationId == org && d.DeletedAt == null)
            .Select(d => new { d.Id, d.LayoutId })
            .ToDictionaryAsync(x => x.Id, x => x.LayoutId, cancellationToken);

        // Materialized into hash sets so each membership check is constant-time.
        var existingStockIds = (await _context.RollingStocks
                .Where(r => r.OrganizationId == org && r.DeletedAt == null)
                .Select(r => r.Id)
                .ToListAsync(cancellationToken))
            .ToHashSet();

        var existingGroupIds = (await _context.Set<Group>()
                .Where(g => g.OrganizationId == org && g.DeletedAt == null)
                .Select(g => g.Id)
                .ToListAsync(cancellationToken))
            .ToHashSet();

        var edgeIdRows = await _context.LayoutGraphNodes
            .Where(n => n.LayoutId == query.LayoutId && n.OrganizationId == org && n.DeletedAt == null)
            .Select(n => new { n.Id, n.ConfigJson })
            .ToListAsync(cancellationToken);

        // Keyed by node Id. Nodes whose ConfigJson yields no value from
        // TrainDescriptionConfig.Read are left out rather than mapped to a default.
        var edgeIdToLayoutId = new Dictionary<Guid, Guid>();
        foreach (var row in edgeIdRows)
        {
            var fromNodeId = TrainDescriptionConfig.Read(row.ConfigJson);
            if (fromNodeId is { } id)
                edgeIdToLayoutId[row.Id] = id;
        }

        return TrainDescriptionReferenceValidator.Validate(
            trains, edgeIdToLayoutId, existingStockIds, existingGroupIds, trainIdToLayoutId, query.LayoutId);
    }
}
