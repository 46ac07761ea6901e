/*
 * Groups repositories for organizations, memberships, rolling stock, layouts, subscriptions, the
 * marketplace and related entities behind one disposable unit. CommitAsync returns an int, and
 * SetTenantId takes a tenant Guid.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

public interface IUnitOfWork : IDisposable
{
    IRepository<Organization> Organizations { get; }
    IRepository<OrganizationMembership> OrganizationMemberships { get; }
    /// <summary>
    /// RollingStocks is the only property typed to a dedicated repository interface; every other
    /// property uses the generic IRepository.
    /// </summary>
    IRollingStockRepository RollingStocks { get; }
    IRepository<Photo> Photos { get; }
    IRepository<Location> Locations { get; }
    IRepository<Layout> Layouts { get; }
    IRepository<MaintenanceRecord> MaintenanceRecords { get; }
    IRepository<LocationHistory> LocationHistories { get; }
    IRepository<SubscriptionPlan> SubscriptionPlans { get; }
    IRepository<OrganizationSubscription> OrganizationSubscriptions { get; }
    IRepository<MarketplaceListing> MarketplaceListings { get; }
    IRepository<MarketplaceOffer> MarketplaceOffers { get; }
    IRepository<VisionBatch> VisionBatches { get; }
    IRepository<PlayerReport> PlayerReports { get; }
    IRepository<NotificationPreferences> NotificationPreferences { get; }

    Task<int> CommitAsync(CancellationToken cancellationToken = default);
    Task RollbackAsync();
    void SetTenantId(Guid tenantId);
}
