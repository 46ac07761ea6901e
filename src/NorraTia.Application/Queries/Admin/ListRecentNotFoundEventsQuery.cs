using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Admin;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Admin;

/// <summary>
/// Lists recent 404 events for investigation. Used by the SuperAdmin
/// NotFoundEvents page to surface broken links, suspected attack probes,
/// or signs of a misconfigured rewrite rule.
/// </summary>
/// <param name="Limit">Maximum rows to return. Default 100, hard cap 1000.</param>
/// <param name="Since">Optional lower bound on OccurredAt.</param>
/// <param name="PathContains">Optional substring filter on RequestPath.</param>
/// <remarks>
/// No tenant filtering. The NotFoundEvent data is a platform-wide debug aid,
/// and the handler is intended for SuperAdmin pages. If a tenant scope is
/// ever needed, the page would filter on OrganizationId after fetch -
/// adding a tenant filter here would block the SuperAdmin overview.
/// </remarks>
public sealed record ListRecentNotFoundEventsQuery(
    int Limit = 100,
    DateTime? Since = null,
    string? PathContains = null
) : IQuery<IReadOnlyList<NotFoundEventDto>>;

public sealed class ListRecentNotFoundEventsQueryHandler
    : IQueryHandler<ListRecentNotFoundEventsQuery, IReadOnlyList<NotFoundEventDto>>
{
    private readonly IApplicationDbContext _db;

    public ListRecentNotFoundEventsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<NotFoundEventDto>> HandleAsync(
        ListRecentNotFoundEventsQuery query,
        CancellationToken cancellationToken = default)
    {
        // Out-of-range limits are clamped rather than rejected: 0 or -5 becomes 1, and 5000
        // becomes 1000.
        var limit = Math.Clamp(query.Limit, 1, 1000);

        var q = _db.NotFoundEvents.AsQueryable();

        // The Since bound is inclusive, so an event at exactly Since is returned.
        if (query.Since.HasValue)
            q = q.Where(e => e.OccurredAt >= query.Since.Value);

        // A whitespace-only PathContains is treated as no filter.
        if (!string.IsNullOrWhiteSpace(query.PathContains))
            q = q.Where(e => e.RequestPath.Contains(query.PathContains));

        // Ordering comes before Take so the limit keeps the newest events rather than an arbitrary
        // subset.
        return await q
            .OrderByDescending(e => e.OccurredAt)
            .Take(limit)
            .Select(e => new NotFoundEventDto(
                e.Id,
                e.RequestPath,
                e.QueryString,
                e.HttpMethod,
                e.Referer,
                e.UserAgent,
                e.RemoteIpAnonymized,
                e.UserId,
                e.OrganizationId,
                e.OccurredAt))
            .ToListAsync(cancellationToken);
    }
}
