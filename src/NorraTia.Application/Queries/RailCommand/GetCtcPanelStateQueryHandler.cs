using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Services.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Canvas-shape surface over the operations state engine. Checks that the
/// layout belongs to the current tenant and returns the state of the latest
/// snapshot from the operations state provider.
/// </summary>
public class GetCtcPanelStateQueryHandler(
    IApplicationDbContext context,
    ITenantService tenantService,
    IOperationsStateProvider stateProvider) : IQueryHandler<GetCtcPanelStateQuery, CtcPanelStateResult>
{
    public async Task<CtcPanelStateResult> HandleAsync(GetCtcPanelStateQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = tenantService.CurrentTenantId;

        // An empty tenant Guid is rejected the same way as a missing one.
        if (!tenantId.HasValue || tenantId == Guid.Empty)
        {
            return CtcPanelStateResult.Failed("No tenant context");
        }

        // Checks ownership before asking the state provider, so another tenant's layout reads as
        // "Layout not found".
        var layoutExists = await context.Layouts
            .AnyAsync(l => l.Id == query.LayoutId && l.OrganizationId == tenantId.Value && l.DeletedAt == null, cancellationToken);

        if (!layoutExists)
        {
            return CtcPanelStateResult.Failed("Layout not found");
        }

        // The snapshot call is scoped by both layout and tenant. The provider's State is returned
        // as it is.
        var result = await stateProvider.GetSnapshotAsync(query.LayoutId, tenantId.Value, cancellationToken);
        return result.State;
    }
}
