/*
 * Computes admin statistics for one organization: its member count, recent activity and storage
 * usage, each built from separate EF Core count, sum or distinct queries that run one after
 * another. Every query calls IgnoreQueryFilters and then filters by organization id and DeletedAt
 * == null itself, so soft-deleted rows are excluded explicitly. Each method catches any exception,
 * logs it and returns zero values instead of throwing. A failed call therefore looks the same to
 * callers as an empty organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Admin;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

public class OrganizationStatsService : IOrganizationStatsService
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<OrganizationStatsService> _logger;

    public OrganizationStatsService(IApplicationDbContext context, ILogger<OrganizationStatsService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<int> GetMemberCountAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Loading member count for organization {OrganizationId}", organizationId);

            // IgnoreQueryFilters drops whatever global filters the model defines for this set, so
            // the organization and DeletedAt conditions in the predicate are the only ones that
            // apply.
            return await _context.OrganizationMemberships
                .IgnoreQueryFilters()
                .CountAsync(m => m.OrganizationId == organizationId && m.DeletedAt == null, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading member count for organization {OrganizationId}", organizationId);
            // OperationCanceledException is also an Exception, so a cancelled call returns 0 here
            // rather than propagating the cancellation.
            return 0;
        }
    }

    /// <summary>
    /// Issues seven queries in total: four counts and three distinct-creator lists, all sharing the
    /// same organization, time window and not-deleted conditions.
    /// </summary>
    public async Task<OrganizationActivityStatsDto> GetActivityStatsAsync(Guid organizationId, int days = 30, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Loading activity stats for organization {OrganizationId} for {Days} days", organizationId, days);

            // With days = 30, the window starts 30 days before the current UTC time and CreatedAt
            // must be at or after it. A negative days value puts the start in the future, so only
            // rows created after that point are counted.
            var startDate = DateTime.UtcNow.AddDays(-days);

            // Count items added
            var itemsAdded = await _context.RollingStocks
                .IgnoreQueryFilters()
                .CountAsync(r => r.OrganizationId == organizationId && r.CreatedAt >= startDate && r.DeletedAt == null, cancellationToken);

            // Count photos uploaded
            var photosUploaded = await _context.Photos
                .IgnoreQueryFilters()
                .CountAsync(p => p.OrganizationId == organizationId && p.CreatedAt >= startDate && p.DeletedAt == null, cancellationToken);

            // Count unique active users from entity creation
            var activeUserIds = new HashSet<string>();
            
            // Users from RollingStock
            var rollingStockUsers = await _context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r => r.OrganizationId == organizationId && r.CreatedAt >= startDate && r.DeletedAt == null)
                .Select(r => r.CreatedBy)
                .Distinct()
                .ToListAsync(cancellationToken);
            // The HashSet merges creators across the three sources. For example, a user who added
            // two rolling stock items and one photo counts once. Null and empty ids are dropped,
            // and the ! only silences the nullable warning.
            activeUserIds.UnionWith(rollingStockUsers.Where(id => !string.IsNullOrEmpty(id))!);

            // Users from Photo
            var photoUsers = await _context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && p.CreatedAt >= startDate && p.DeletedAt == null)
                .Select(p => p.CreatedBy)
                .Distinct()
                .ToListAsync(cancellationToken);
            activeUserIds.UnionWith(photoUsers.Where(id => !string.IsNullOrEmpty(id))!);

            // Users from MaintenanceRecord
            var maintenanceUsers = await _context.MaintenanceRecords
                .IgnoreQueryFilters()
                .Where(mr => mr.OrganizationId == organizationId && mr.CreatedAt >= startDate && mr.DeletedAt == null)
                .Select(mr => mr.CreatedBy)
                .Distinct()
                .ToListAsync(cancellationToken);
            // After this union, ActiveUsers reflects only users who created rolling stock, photos
            // or maintenance records in the window. Other kinds of activity are not counted.
            activeUserIds.UnionWith(maintenanceUsers.Where(id => !string.IsNullOrEmpty(id))!);

            // Uses the same predicate as the maintenanceUsers query, so this count and that
            // creator list cover the same rows.
            var maintenanceLogsCreated = await _context.MaintenanceRecords
                .IgnoreQueryFilters()
                .CountAsync(mr => mr.OrganizationId == organizationId && mr.CreatedAt >= startDate && mr.DeletedAt == null, cancellationToken);

            return new OrganizationActivityStatsDto
            {
                ItemsAdded = itemsAdded,
                PhotosUploaded = photosUploaded,
                ActiveUsers = activeUserIds.Count,
                MaintenanceLogsCreated = maintenanceLogsCreated
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading activity stats for organization {OrganizationId}", organizationId);
            // On any failure all four counters are 0, the same values as an organization with no
            // activity.
            return new OrganizationActivityStatsDto
            {
                ItemsAdded = 0,
                PhotosUploaded = 0,
                ActiveUsers = 0,
                MaintenanceLogsCreated = 0
            };
        }
    }

    public async Task<StorageUsageDto> GetStorageUsageAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Loading storage usage for organization {OrganizationId}", organizationId);

            // Sum photo file sizes
            var photoStorageBytes = await _context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null)
                .SumAsync(p => p.FileSize, cancellationToken);

            // Count photos
            var photoCount = await _context.Photos
                .IgnoreQueryFilters()
                .CountAsync(p => p.OrganizationId == organizationId && p.DeletedAt == null, cancellationToken);

            // Sum document file sizes
            var documentStorageBytes = await _context.Documents
                .IgnoreQueryFilters()
                .Where(d => d.OrganizationId == organizationId && d.DeletedAt == null)
                .SumAsync(d => d.FileSize, cancellationToken);

            // Count documents
            var documentCount = await _context.Documents
                .IgnoreQueryFilters()
                .CountAsync(d => d.OrganizationId == organizationId && d.DeletedAt == null, cancellationToken);

            // Adds photo and document bytes. For example, 3 GB of photos plus 1 GB of documents
            // reports 4 GB used against the 10 GB limit.
            var totalBytesUsed = photoStorageBytes + documentStorageBytes;
            // Comes to 10,737,418,240 bytes. The L suffix makes the multiplication run in long,
            // because the same product in int would overflow.
            const long bytesLimit = 10L * 1024 * 1024 * 1024; // 10 GB

            return new StorageUsageDto
            {
                BytesUsed = totalBytesUsed,
                BytesLimit = bytesLimit,
                PhotoCount = photoCount,
                DocumentCount = documentCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading storage usage for organization {OrganizationId}", organizationId);
            // On error BytesLimit is also 0, unlike the fixed limit returned on success.
            return new StorageUsageDto
            {
                BytesUsed = 0,
                BytesLimit = 0,
                PhotoCount = 0,
                DocumentCount = 0
            };
        }
    }
}
