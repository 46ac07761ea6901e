/*
 * Supplies the public traffic snapshot for a query that carries no parameters. The handler passes
 * the request straight to the analytics read service and returns its result.
 */
using System;
using System.Threading.Tasks;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Analytics;

public class GetPublicTrafficSnapshotQuery : IQuery<PublicTrafficSnapshotDto>
{
}

// ============================================================================
//  Read-only query that materializes the public traffic dashboard by
//  delegating to IAnalyticsReadService.GetPublicSnapshotAsync.
// ============================================================================

public class GetPublicTrafficSnapshotQueryHandler : IQueryHandler<GetPublicTrafficSnapshotQuery, PublicTrafficSnapshotDto>
{
    private readonly IAnalyticsReadService _analytics;

    public GetPublicTrafficSnapshotQueryHandler(IAnalyticsReadService analytics)
    {
        _analytics = analytics;
    }

    /// <summary>
    /// Awaits the service and returns its snapshot unchanged. No filtering, caching or mapping
    /// happens in this handler, so the DTO's contents depend entirely on the service
    /// implementation.
    /// </summary>
    public async Task<PublicTrafficSnapshotDto> HandleAsync(GetPublicTrafficSnapshotQuery query, CancellationToken cancellationToken = default)
    {
        return await _analytics.GetPublicSnapshotAsync();
    }
}
