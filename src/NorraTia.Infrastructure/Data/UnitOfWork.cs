/*
 * Groups the repositories for one request around a single shared TenantDbContext, so changes made
 * through any of them are saved together by one CommitAsync. Each repository is created on first
 * access and reused afterwards. A caller may call BeginTransactionAsync first; CommitAsync then
 * saves and commits. If saving or committing throws, CommitAsync rolls back and rethrows.
 * Disposing the unit also disposes the context and any open transaction.
 */
using Microsoft.EntityFrameworkCore.Storage;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Repositories;

namespace NorraTia.Infrastructure.Data;

/// <summary>
/// Unit of Work implementation.
/// Coordinates work of multiple repositories with transaction support.
/// </summary>
public class UnitOfWork : IUnitOfWork
{
    /// <summary>
    /// Every repository below is built on this one instance, which is what lets their pending
    /// changes be written in a single SaveChangesAsync call; the unit disposes it.
    /// </summary>
    private readonly TenantDbContext _context;
    /// <summary>
    /// Null unless BeginTransactionAsync has opened a transaction; it is cleared again after a
    /// commit or rollback.
    /// </summary>
    private IDbContextTransaction? _transaction;
    /// <summary>
    /// Set after the first Dispose so a second call does nothing.
    /// </summary>
    private bool _disposed;

    // Repositories
    private IRepository<Organization>? _organizations;
    /// <summary>
    /// Like the other repository fields, this stays null until its property is first read.
    /// </summary>
    private IRepository<OrganizationMembership>? _organizationMemberships;
    private IRollingStockRepository? _rollingStocks;
    private IRepository<Photo>? _photos;
    private IRepository<Location>? _locations;
    private IRepository<Layout>? _layouts;
    private IRepository<MaintenanceRecord>? _maintenanceRecords;
    private IRepository<LocationHistory>? _locationHistories;
    private IRepository<SubscriptionPlan>? _subscriptionPlans;
    /// <summary>
    /// Backs the OrganizationSubscriptions property.
    /// </summary>
    private IRepository<OrganizationSubscription>? _userSubscriptions;
    private IRepository<MarketplaceListing>? _marketplaceListings;
    private IRepository<MarketplaceOffer>? _marketplaceOffers;
    private IRepository<VisionBatch>? _visionBatches;
    private IRepository<PlayerReport>? _playerReports;
    private IRepository<NotificationPreferences>? _notificationPreferences;

    /// <summary>
    /// No repositories are created here; each appears only when its property is first used.
    /// </summary>
    public UnitOfWork(TenantDbContext context)
    {
        _context = context;
    }

    // ==================== Repository Properties ====================

    public IRepository<Organization> Organizations =>
        _organizations ??= new OrganizationRepository(_context);

    public IRepository<OrganizationMembership> OrganizationMemberships =>
        _organizationMemberships ??= new GenericRepository<OrganizationMembership>(_context);

    /// <summary>
    /// The only property typed with a dedicated interface; Organizations, RollingStocks and Photos
    /// use their own repository classes, and the rest use GenericRepository.
    /// </summary>
    public IRollingStockRepository RollingStocks =>
        _rollingStocks ??= new RollingStockRepository(_context);

    public IRepository<Photo> Photos =>
        _photos ??= new PhotoRepository(_context);

    public IRepository<Location> Locations =>
        _locations ??= new GenericRepository<Location>(_context);

    public IRepository<Layout> Layouts =>
        _layouts ??= new GenericRepository<Layout>(_context);

    public IRepository<MaintenanceRecord> MaintenanceRecords =>
        _maintenanceRecords ??= new GenericRepository<MaintenanceRecord>(_context);

    public IRepository<LocationHistory> LocationHistories =>
        _locationHistories ??= new GenericRepository<LocationHistory>(_context);

    public IRepository<SubscriptionPlan> SubscriptionPlans =>
        _subscriptionPlans ??= new GenericRepository<SubscriptionPlan>(_context);

    public IRepository<OrganizationSubscription> OrganizationSubscriptions =>
        _userSubscriptions ??= new GenericRepository<OrganizationSubscription>(_context);

    public IRepository<MarketplaceListing> MarketplaceListings =>
        _marketplaceListings ??= new GenericRepository<MarketplaceListing>(_context);

    public IRepository<MarketplaceOffer> MarketplaceOffers =>
        _marketplaceOffers ??= new GenericRepository<MarketplaceOffer>(_context);

    public IRepository<VisionBatch> VisionBatches =>
        _visionBatches ??= new GenericRepository<VisionBatch>(_context);

    public IRepository<PlayerReport> PlayerReports =>
        _playerReports ??= new GenericRepository<PlayerReport>(_context);

    public IRepository<NotificationPreferences> NotificationPreferences =>
        _notificationPreferences ??= new GenericRepository<NotificationPreferences>(_context);

    // ==================== Transaction Methods ====================

    /// <summary>
    /// Set the current tenant ID for multi-tenancy filtering.
    /// Must be called before performing tenant-scoped database operations.
    /// </summary>
    public void SetTenantId(Guid tenantId) => _context.SetTenantId(tenantId);

    /// <summary>
    /// Save all pending changes to the database.
    /// </summary>
    public async Task<int> CommitAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Pending changes from every repository are written first, so they fall inside the
            // open transaction when one exists.
            var affectedRows = await _context.SaveChangesAsync(cancellationToken);

            // With no explicit transaction, the save above is the whole commit.
            if (_transaction != null)
            {
                await _transaction.CommitAsync(cancellationToken);
                // Cleared so RollbackAsync will not act on a committed transaction and the next
                // BeginTransactionAsync starts fresh.
                _transaction = null;
            }

            // The number of entity entries written, for example 2 after adding one listing and
            // updating one offer.
            return affectedRows;
        }
        catch
        {
            // Rolls back only an explicit transaction; without one this call has nothing to do.
            await RollbackAsync();
            // Rethrows the original exception with its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Rollback all pending changes.
    /// </summary>
    public async Task RollbackAsync()
    {
        // Does nothing when no transaction is open, which lets the catch in CommitAsync call it in
        // every case.
        if (_transaction != null)
        {
            // No token is passed, so the rollback still runs when CommitAsync failed because its
            // token was cancelled.
            await _transaction.RollbackAsync();
            _transaction = null;
        }
    }

    /// <summary>
    /// Begin a new database transaction.
    /// </summary>
    public async Task BeginTransactionAsync()
    {
        // Call before the repository work whose writes must commit together; the transaction stays
        // open until CommitAsync or RollbackAsync.
        _transaction = await _context.Database.BeginTransactionAsync();
    }

    // ==================== IDisposable ====================

    public void Dispose()
    {
        Dispose(true);
        // Tells the runtime that no finalizer needs to run for this instance.
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Managed objects are released only when called from Dispose, not when disposing is false.
        if (!_disposed && disposing)
        {
            // An uncommitted transaction is disposed before the context that created it.
            _transaction?.Dispose();
            // The context belongs to this unit, so nothing may use it after the unit is disposed.
            _context.Dispose();
        }
        _disposed = true;
    }
}
