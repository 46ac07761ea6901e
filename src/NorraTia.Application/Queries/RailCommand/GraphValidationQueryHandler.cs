using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.Routing;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Runs the graph conditioning validator (NorraTia.Domain.RailCommand.Routing.GraphConditioningValidator)
/// against the infrastructure graph for a layout.
///
/// Loads the LayoutGraphNode + LayoutGraphEdge rows scoped to the current tenant and delegates
/// the validation to the Domain validator. This handler only loads + shapes.
///
/// A missing tenant yields GraphValidationReport.Empty rather than an exception, and
/// OrganizationId is asserted on both node and edge queries.
/// </summary>
public class GraphValidationQueryHandler : IQueryHandler<GraphValidationQuery, GraphValidationReport>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GraphValidationQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<GraphValidationReport> HandleAsync(GraphValidationQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // With no tenant nothing is loaded and an empty report is returned instead of an
        // exception.
        if (tenantId is null)
        {
            return GraphValidationReport.Empty;
        }

        // Full entities are loaded here, unlike the dependency handler, because the validator
        // takes the rows themselves; both reads keep the same tenant and deletion filters.
        var nodes = await _context.LayoutGraphNodes
            .Where(n => n.LayoutId == query.LayoutId && n.OrganizationId == tenantId.Value && n.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var edges = await _context.LayoutGraphEdges
            .Where(e => e.LayoutId == query.LayoutId && e.OrganizationId == tenantId.Value && e.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // An empty layout reaches the validator as two empty lists.
        return GraphConditioningValidator.Validate(nodes, edges);
    }
}
