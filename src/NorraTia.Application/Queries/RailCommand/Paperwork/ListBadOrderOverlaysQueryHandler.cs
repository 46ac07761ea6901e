/*
 * Lists bad-order overlays for one layout within the current tenant. It resolves the tenant, then
 * builds a single database query. The query keeps overlays in that organization whose car card
 * sits on the requested layout and that are not soft-deleted, and optionally narrows them to
 * uncleared ones. The rows come back as DTOs, newest discovery first. A missing tenant or any
 * thrown exception produces Success false with a message instead of propagating.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Paperwork;

public class ListBadOrderOverlaysQueryHandler : IQueryHandler<ListBadOrderOverlaysQuery, ListBadOrderOverlaysResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListBadOrderOverlaysQueryHandler> _logger;

    public ListBadOrderOverlaysQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListBadOrderOverlaysQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ListBadOrderOverlaysResult> HandleAsync(
        ListBadOrderOverlaysQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant the organization filter cannot be applied, so the handler returns
            // before touching the database.
            if (tenantId == null)
            {
                return new ListBadOrderOverlaysResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Layout membership is reached through the CarCard navigation, so an overlay matches
            // by its car card's LayoutId. DeletedAt null drops soft-deleted rows.
            var q = _context.BadOrderOverlays
                .Where(o => o.OrganizationId == tenantId.Value
                    && o.CarCard.LayoutId == query.LayoutId
                    && o.DeletedAt == null);

            // Adding a further Where keeps this one translated query. With IncludeCleared true,
            // cleared overlays stay in and are mixed with active ones by date.
            if (!query.IncludeCleared)
            {
                q = q.Where(o => o.ClearedAt == null);
            }

            // IsActive is derived from ClearedAt, so when cleared overlays are excluded every
            // returned item has IsActive true.
            var overlays = await q
                .OrderByDescending(o => o.DiscoveredAt)
                .Select(o => new NorraTia.Application.DTOs.RailCommand.Paperwork.BadOrderOverlayListDto
                {
                    Id = o.Id,
                    CarCardId = o.CarCardId,
                    CarCardReportingMarks = o.CarCard.ReportingMarks,
                    Reason = o.Reason,
                    DiscoveredAt = o.DiscoveredAt,
                    ClearedAt = o.ClearedAt,
                    ClearingNotes = o.ClearingNotes,
                    IsActive = o.ClearedAt == null
                })
                .ToListAsync(cancellationToken);

            return new ListBadOrderOverlaysResult
            {
                Success = true,
                Overlays = overlays
            };
        }
        catch (Exception ex)
        {
            // The exception and the layout id go to the log, while the caller only sees a generic
            // message.
            _logger.LogError(ex, "Error listing bad-order overlays for layout {LayoutId}", query.LayoutId);
            return new ListBadOrderOverlaysResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing bad-order overlays"
            };
        }
    }
}
