/*
 * Returns the enabled, non-deleted automation rules of one layout for the current tenant, wrapped
 * with the layout id in an anonymous object. Rules are sorted by Priority and projected in the
 * database to an anonymous shape with lower-case member names. With no current tenant, the same
 * wrapper comes back holding an empty rules array.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetLayoutAutomationQuery : IQuery<object>
{
    public Guid LayoutId { get; set; }
}

public class GetLayoutAutomationQueryHandler : IQueryHandler<GetLayoutAutomationQuery, object>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetLayoutAutomationQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<object> HandleAsync(GetLayoutAutomationQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId == null)
            return new { LayoutId = query.LayoutId, Rules = Array.Empty<object>() };

        var rules = await _context.AutomationRules
            .Where(r => r.LayoutId == query.LayoutId
                     && r.OrganizationId == tenantId.Value
                     && r.DeletedAt == null
                     && r.IsEnabled)
            .OrderBy(r => r.Priority)
            .Select(r => new
            {
                id = r.Id,
                name = r.Name,
                description = r.Description,
                priority = r.Priority,
                expressionTreeJson = r.ExpressionTreeJson,
                actionTreeJson = r.ActionTreeJson,
                debounceMs = r.DebounceMs,
                triggerCount = r.TriggerCount,
                lastTriggeredAt = r.LastTriggeredAt,
            })
            .ToListAsync(cancellationToken);

        return new { LayoutId = query.LayoutId, Rules = rules };
    }
}
