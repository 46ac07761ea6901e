/*
 * Requests one tenant's dashboard summary as a cacheable query, using the tenant id as cache key
 * prefix, with 30 seconds in memory and 2 minutes distributed.
 */
using NorraTia.Application.Common.Behaviors;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Dashboard;

public class GetDashboardSummaryQuery : CacheableQuery<DashboardSummaryDto>
{
    public override TimeSpan MemoryCacheDuration => TimeSpan.FromSeconds(30);
    public override TimeSpan DistributedCacheDuration => TimeSpan.FromMinutes(2);

    public Guid TenantId { get; init; }

    public override string CacheKeyPrefix => TenantId.ToString();
}
