using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Implementation of ILookupDataService that queries the database for lookup tables.
/// Used by the AI to get valid values for structured queries.
/// </summary>
public class LookupDataService : ILookupDataService
{
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly ILogger<LookupDataService> _logger;

    // Cache for Scales table (small reference table, rarely changes)
    // THREAD SAFETY: This static cache is process-level, not tenant-scoped.
    // This is SAFE for the Scales table because:
    // 1. Scales is a global reference table (IsSystem=TRUE, same data for all tenants)
    // 2. All tenants see the same Scales data - there is no tenant-specific filtering
    // 3. Cache invalidation is handled via:
    //    - 5-minute automatic expiry
    //    - Manual ClearScalesCache() call from admin tools if needed
    // WARNING: Do NOT use this pattern for tenant-scoped data without adding tenant isolation
    private static List<LookupItemDto>? _scalesCache;
    private static DateTime _scalesCacheExpiry = DateTime.MinValue;
    private static readonly SemaphoreSlim _scalesCacheLock = new(1, 1);
    private static readonly TimeSpan ScalesCacheDuration = TimeSpan.FromMinutes(5);

    public LookupDataService(
        IDbContextFactory<TenantDbContext> contextFactory,
        ILogger<LookupDataService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>
    /// Clears the Scales cache. Called when scales are updated in admin.
    /// </summary>
    public static void ClearScalesCache()
    {
        // The reference and the expiry are two separate static writes with no lock, so a
        // concurrent reader can briefly see one updated and not the other; resetting the expiry to
        // MinValue makes any leftover list count as stale.
        _scalesCache = null;
        _scalesCacheExpiry = DateTime.MinValue;
    }

    /// <inheritdoc />
    public async Task<List<LookupItemDto>> GetManufacturersAsync()
    {
        try
        {
            // Each call makes its own context from the factory and disposes it when done, so no
            // context is shared across calls or threads.
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Global entity - QueryFilters already exclude deleted
            var manufacturers = await context.Manufacturers
                .Where(m => m.DeletedAt == null)
                .OrderBy(m => m.SortOrder)
                .ThenBy(m => m.Name)
                .ToListAsync();

            // The query runs before the mapping, so this projection works on rows already in
            // memory; a status of "active" or "inactive" comes from IsActive.
            return manufacturers.Select(m => new LookupItemDto
            {
                Id = m.Id,
                Name = m.Name,
                Code = m.Code,
                Country = m.Country,
                Website = m.Website,
                Logo = m.LogoUrl,
                Status = m.IsActive ? "active" : "inactive",
                SortOrder = m.SortOrder
            }).ToList();
        }
        catch (Exception ex)
        {
            // Every failure, including a failed connection, is logged and turns into an empty
            // list, so callers cannot tell an error from a table with no rows.
            _logger.LogError(ex, "Failed to get manufacturers");
            return new List<LookupItemDto>();
        }
    }

    /// <inheritdoc />
    public async Task<List<LookupItemDto>> GetRailroadsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Global entity - QueryFilters already exclude deleted
            var railroads = await context.Railroads
                .Where(r => r.DeletedAt == null)
                .OrderBy(r => r.SortOrder)
                .ThenBy(r => r.Name)
                .ToListAsync();

            return railroads.Select(r => new LookupItemDto
            {
                Id = r.Id,
                Name = r.Name,
                ReportingMark = r.ReportingMark,
                Type = r.Type,
                Region = r.Region,
                Era = r.Era,
                Status = r.IsActive ? "active" : "inactive",
                SortOrder = r.SortOrder
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get railroads");
            return new List<LookupItemDto>();
        }
    }

    /// <inheritdoc />
    public async Task<List<LookupItemDto>> GetScalesAsync()
    {
        // This check runs outside the lock, so a concurrent refresh can change the cache between
        // it and the check below; it only drives the log line.
        _logger.LogInformation("GetScalesAsync called. Cache exists: {CacheExists}, Cache valid: {CacheValid}",
            _scalesCache != null, _scalesCache != null && DateTime.UtcNow < _scalesCacheExpiry);

        // Check if cache is valid
        if (_scalesCache != null && DateTime.UtcNow < _scalesCacheExpiry)
        {
            _logger.LogInformation("Returning {Count} scales from cache", _scalesCache.Count);
            // The cached list instance itself is returned, so every caller shares one object; a
            // caller that adds to or edits it changes what later callers receive until expiry.
            return _scalesCache;
        }

        // Use lock to prevent thundering herd
        await _scalesCacheLock.WaitAsync();
        try
        {
            // Double-check cache after acquiring lock
            if (_scalesCache != null && DateTime.UtcNow < _scalesCacheExpiry)
            {
                _logger.LogInformation("Returning {Count} scales from cache (after lock)", _scalesCache.Count);
                return _scalesCache;
            }

            _logger.LogInformation("Querying Scales table from database...");
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Query the Scales table which has proper ratio/gauge/modelSize fields
            // Use IgnoreQueryFilters() because Scales is a global reference table (IsSystem=TRUE)
            // but doesn't specify IsSystem/IsGlobal in its OnModelCreating query filter
            var scales = await context.Scales
                .IgnoreQueryFilters()
                .Where(s => s.DeletedAt == null)
                .OrderBy(s => s.SortOrder)
                .ThenBy(s => s.Name)
                .ToListAsync();

            _logger.LogInformation("Database query returned {Count} Scale entities", scales.Count);

            var result = scales.Select(s => new LookupItemDto
            {
                Id = s.Id,
                Name = s.Name,
                Code = s.Name, // Use name as code for prompt purposes
                Ratio = s.Ratio,
                Gauge = s.Gauge,
                ModelSize = s.ModelSize,
                Description = s.Ratio, // Use ratio as description for prompt
                IsPopular = s.IsPopular,
                SortOrder = s.SortOrder
            }).ToList();

            // Only cache if we got actual data - don't cache empty results
            // This prevents caching an empty result when seed data is missing
            if (result.Count > 0)
            {
                // The cache is written only when rows were found, so an empty or failed read is
                // retried on the next call instead of being served for five minutes.
                _scalesCache = result;
                // Expiry is five minutes after this refresh in UTC; a list cached at 10:00:00 is
                // served until just before 10:05:00 and reloaded on the first call after that.
                _scalesCacheExpiry = DateTime.UtcNow.Add(ScalesCacheDuration);
                _logger.LogInformation("Cached {Count} scales, expires at {Expiry}", _scalesCache.Count, _scalesCacheExpiry);
            }
            else
            {
                _logger.LogWarning("No scales found in database - seed data may not be loaded. Not caching empty result.");
            }

            return result;
        }
        catch (Exception ex)
        {
            // A failure returns an empty list without touching the cache, so any still-cached list
            // stays in place and the next call tries the database again.
            _logger.LogError(ex, "Failed to get scales from database");
            return new List<LookupItemDto>();
        }
        finally
        {
            // Released in finally so an exception or early return never leaves the semaphore held,
            // which would block every later cache miss forever.
            _scalesCacheLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<List<LookupItemDto>> GetCategoriesAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Global entity - QueryFilters already exclude deleted
            var items = await context.Categories
                .Where(c => c.DeletedAt == null)
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.Name)
                .ToListAsync();

            return items.Select(c => new LookupItemDto
            {
                Id = c.Id,
                Name = c.Name,
                ParentCategory = c.ParentCategoryId != null
                    ? items.FirstOrDefault(p => p.Id == c.ParentCategoryId)?.Name
                    : null,
                Icon = c.Icon,
                Status = c.IsActive ? "active" : "inactive",
                SortOrder = c.SortOrder
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get categories");
            return new List<LookupItemDto>();
        }
    }

    /// <inheritdoc />
    public async Task<List<LookupItemDto>> GetConditionsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Global entity - QueryFilters already exclude deleted
            var conditions = await context.Conditions
                .Where(c => c.DeletedAt == null)
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.Name)
                .ToListAsync();

            return conditions.Select(c => new LookupItemDto
            {
                Id = c.Id,
                Name = c.Name,
                Code = c.Code,
                Description = c.Description,
                ValueModifier = c.ValueModifier,
                SortOrder = c.SortOrder
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get conditions");
            return new List<LookupItemDto>();
        }
    }

    /// <inheritdoc />
    public async Task<List<LookupItemDto>> GetErasAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Global entity - QueryFilters already exclude deleted
            var eras = await context.Eras
                .Where(e => e.DeletedAt == null)
                .OrderBy(e => e.SortOrder)
                .ThenBy(e => e.Name)
                .ToListAsync();

            return eras.Select(e => new LookupItemDto
            {
                Id = e.Id,
                Name = e.Name,
                YearStart = e.YearStart,
                YearEnd = e.YearEnd,
                Description = e.Description,
                SortOrder = e.SortOrder
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get eras");
            return new List<LookupItemDto>();
        }
    }

    /// <inheritdoc />
    public async Task<List<LookupItemDto>> GetDecodersAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Global entity - QueryFilters already exclude deleted
            var decoders = await context.DCCDecoders
                .Where(d => d.DeletedAt == null)
                .OrderBy(d => d.Brand)
                .ThenBy(d => d.Model)
                .ToListAsync();

            return decoders.Select(d => new LookupItemDto
            {
                Id = d.Id,
                Brand = d.Brand,
                Model = d.Model,
                Protocol = d.Protocol,
                HasSound = d.HasSound,
                Price = d.Price ?? 0,
                Notes = d.Notes
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get decoders");
            return new List<LookupItemDto>();
        }
    }
}
