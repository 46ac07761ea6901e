/*
 * Finds what refers to one train description within the current tenant: the layout-graph nodes
 * whose config points at it, and the live descriptions whose pattern lines compose it. The handler
 * runs a coarse database filter, exact in-memory matching, and a subquery-based lookup, returning
 * both ID lists. A result type for active ops sessions follows.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>Find the layout-graph train-description nodes whose ConfigJson carries
/// trainDescriptionId == DescriptionId, and the live descriptions composed from it.</summary>
public class FindTrainDescriptionReferencesQueryHandler
    : IQueryHandler<FindTrainDescriptionReferencesQuery, TrainDescriptionReferences>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public FindTrainDescriptionReferencesQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<TrainDescriptionReferences> HandleAsync(FindTrainDescriptionReferencesQuery query, CancellationToken cancellationToken = default)
    {
        var empty = new TrainDescriptionReferences(Array.Empty<Guid>(), Array.Empty<Guid>());
        var tenantId = _tenantService.CurrentTenantId;
        // Without a tenant or a description ID, no query runs and both lists come back empty.
        if (tenantId is null || tenantId == Guid.Empty || query.DescriptionId == Guid.Empty) return empty;
        var org = tenantId.Value;

        // The substring test only narrows rows in the database; it can also match nodes pointing
        // at other descriptions, so the exact ID comparison happens in memory below.
        var nodes = await _context.LayoutGraphNodes
            .Where(n => n.OrganizationId == org && n.DeletedAt == null
                        && n.ConfigJson != null && n.ConfigJson.Contains("trainDescriptionId"))
            .Select(n => new { n.Id, n.ConfigJson })
            .ToListAsync(cancellationToken);
        var layoutNodeIds = nodes
            .Where(n => NorraTia.Domain.RailCommand.ConfigJson.TrainDescriptionConfig.Read(n.ConfigJson) == query.DescriptionId)
            .Select(n => n.Id)
            .ToList();

        // This is not awaited, so it becomes a subquery of the next query; pattern lines whose
        // owning description is soft-deleted are dropped.
        var liveDescriptionIds = _context.TrainDescriptions
            .Where(d => d.OrganizationId == org && d.DeletedAt == null)
            .Select(d => d.Id);
        // Distinct collapses descriptions that reference the target on several lines.
        var composedDescriptionIds = await _context.TrainDescriptionPatternLines
            .Where(l => l.OrganizationId == org && l.DeletedAt == null
                        && l.ReferencedDescriptionId == query.DescriptionId
                        && liveDescriptionIds.Contains(l.TrainDescriptionId))
            .Select(l => l.TrainDescriptionId).Distinct().ToListAsync(cancellationToken);

        return new TrainDescriptionReferences(layoutNodeIds, composedDescriptionIds);
    }
}

/// <summary>Active ops sessions.</summary>
public class GetActiveOpsSessionsQuery : IQuery<GetActiveOpsSessionsResult>
{
}

/// <summary>
/// Sessions starts as an empty list, so it is never null even when Success is false.
/// </summary>
public class GetActiveOpsSessionsResult
{
    public List<OpsSessionSummaryDto> Sessions { get; set; } = [];
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
