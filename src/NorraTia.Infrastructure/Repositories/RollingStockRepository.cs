/*
 * Reads RollingStock records through Entity Framework Core, each method building one LINQ query
 * over the inherited _dbSet and running it asynchronously with the caller's cancellation token.
 * Single-record lookups return null when nothing matches, and most list methods order by RoadName
 * then RoadNumber. Detail methods add Include calls to load Location, MaintenanceRecords, Category
 * or SubType in the same query. SearchWithCriteriaAsync composes optional filters, counts the
 * matches, then sorts and pages them. HasActiveListingAsync and the photo filter reach other
 * tables through the inherited _context.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Repositories;

/// <summary>
/// Every method here only reads; none adds, changes or saves entities.
/// </summary>
public class RollingStockRepository : BaseRepository<RollingStock>, IRollingStockRepository
{
    /// <summary>
    /// Hands the TenantDbContext to the base class, which supplies the _dbSet and _context fields
    /// used below.
    /// </summary>
    public RollingStockRepository(TenantDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Loads the car with its Location.
    /// </summary>
    public async Task<RollingStock?> GetWithLocationAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // FirstOrDefaultAsync returns null when no row has this id; Location is loaded in the same
        // query.
        return await _dbSet
            .Include(rs => rs.Location)
            .FirstOrDefaultAsync(rs => rs.Id == id, cancellationToken);
    }

    public async Task<RollingStock?> GetWithMaintenanceLogsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The filtered Include sorts the loaded MaintenanceRecords by CompletedDate, newest first,
        // so callers can read the collection in that order without sorting it again.
        return await _dbSet
            .Include(rs => rs.MaintenanceRecords.OrderByDescending(mr => mr.CompletedDate))
            .FirstOrDefaultAsync(rs => rs.Id == id, cancellationToken);
    }

    public async Task<RollingStock?> GetFullDetailsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Combines both loads above: Location plus MaintenanceRecords ordered newest CompletedDate
        // first.
        return await _dbSet
            .Include(rs => rs.Location)
            .Include(rs => rs.MaintenanceRecords.OrderByDescending(mr => mr.CompletedDate))
            .FirstOrDefaultAsync(rs => rs.Id == id, cancellationToken);
    }

    public async Task<IEnumerable<RollingStock>> GetByTypeAsync(RollingStockType type, CancellationToken cancellationToken = default)
    {
        // Filters only on Type, with no organization condition; when nothing matches, an empty
        // list comes back rather than null.
        return await _dbSet
            .Where(rs => rs.Type == type)
            .OrderBy(rs => rs.RoadName)
            .ThenBy(rs => rs.RoadNumber)
            .ToListAsync(cancellationToken);
    }

    public async Task<RollingStock?> GetByReportingMarkAsync(string reportingMark, CancellationToken cancellationToken = default)
    {
        // Exact equality on ReportingMark; with no ordering, if several rows share the mark the
        // one returned is whichever the database yields first.
        return await _dbSet.FirstOrDefaultAsync(rs => rs.ReportingMark == reportingMark, cancellationToken);
    }

    public async Task<int> GetCountByOrganizationAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        // CountAsync runs as a count in the database, so no rows are loaded; an organization with
        // no cars gives 0.
        return await _dbSet.CountAsync(rs => rs.OrganizationId == organizationId, cancellationToken);
    }

    public async Task<IEnumerable<RollingStock>> SearchAsync(string searchTerm, Guid? organizationId = null, CancellationToken cancellationToken = default)
    {
        var query = _dbSet.AsQueryable();

        // The organization filter applies only when an id is given; without it the search spans
        // every row _dbSet exposes.
        if (organizationId.HasValue)
        {
            query = query.Where(rs => rs.OrganizationId == organizationId.Value);
        }

        // A null, empty or whitespace term adds no text filter, so only the optional organization
        // filter limits the results.
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // Lowering the term here and each column in the query makes the match
            // case-insensitive: "Sant" becomes "sant" and matches RoadName "Santa Fe" lowered to
            // "santa fe". A match in any one of the six columns is enough, and the null checks
            // skip empty columns.
            searchTerm = searchTerm.ToLower();
            query = query.Where(rs =>
                (rs.RoadName != null && rs.RoadName.ToLower().Contains(searchTerm)) ||
                (rs.RoadNumber != null && rs.RoadNumber.ToLower().Contains(searchTerm)) ||
                (rs.ReportingMark != null && rs.ReportingMark.ToLower().Contains(searchTerm)) ||
                (rs.Manufacturer != null && rs.Manufacturer.ToLower().Contains(searchTerm)) ||
                (rs.ModelNumber != null && rs.ModelNumber.ToLower().Contains(searchTerm)) ||
                (rs.Notes != null && rs.Notes.ToLower().Contains(searchTerm)));
        }

        // Ordering before Take(100) means the cap keeps the first 100 rows by RoadName then
        // RoadNumber, not an arbitrary 100.
        return await query
            .OrderBy(rs => rs.RoadName)
            .ThenBy(rs => rs.RoadNumber)
            .Take(100) // Limit results to 100
            .ToListAsync(cancellationToken);
    }

    public async Task<IEnumerable<RollingStock>> GetByLocationAsync(Guid locationId, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Where(rs => rs.LocationId == locationId)
            .OrderBy(rs => rs.RoadName)
            .ThenBy(rs => rs.RoadNumber)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// This overload has no organization parameter, and its text match covers five columns without
    /// ReportingMark. Type and condition filters are ANDed on, and the full ordered list is
    /// returned with no cap.
    /// </summary>
    public async Task<IEnumerable<RollingStock>> SearchAsync(
        string searchTerm,
        RollingStockType? type = null,
        ItemCondition? condition = null,
        CancellationToken cancellationToken = default)
    {
        var query = _dbSet.AsQueryable();

        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            searchTerm = searchTerm.ToLower();
            query = query.Where(rs =>
                rs.RoadName.ToLower().Contains(searchTerm) ||
                (rs.RoadNumber != null && rs.RoadNumber.ToLower().Contains(searchTerm)) ||
                (rs.ModelNumber != null && rs.ModelNumber.ToLower().Contains(searchTerm)) ||
                (rs.Manufacturer != null && rs.Manufacturer.ToLower().Contains(searchTerm)) ||
                (rs.Notes != null && rs.Notes.ToLower().Contains(searchTerm)));
        }

        // Each filter given narrows the query further; a null type or condition leaves that filter
        // out.
        if (type.HasValue)
        {
            query = query.Where(rs => rs.Type == type.Value);
        }

        if (condition.HasValue)
        {
            query = query.Where(rs => rs.Condition == condition.Value);
        }

        return await query
            .OrderBy(rs => rs.RoadName)
            .ThenBy(rs => rs.RoadNumber)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Both strings must equal the stored RoadName and RoadNumber exactly; null comes back when no
    /// car matches.
    /// </summary>
    public async Task<RollingStock?> GetByReportingMarkAsync(string roadName, string roadNumber, CancellationToken cancellationToken = default)
    {
        return await _dbSet.FirstOrDefaultAsync(
            rs => rs.RoadName == roadName && rs.RoadNumber == roadNumber,
            cancellationToken);
    }

    public async Task<bool> HasActiveListingAsync(Guid rollingStockId, CancellationToken cancellationToken = default)
    {
        // Queries MarketplaceListings through _context and is true only when some listing for this
        // car is Active and has no DeletedAt value. Listings that are soft-deleted or not Active
        // do not count.
        return await _context.MarketplaceListings
            .AnyAsync(ml => 
                ml.RollingStockId == rollingStockId && 
                ml.Status == NorraTia.Domain.Enums.ListingStatus.Active && 
                ml.DeletedAt == null, 
                cancellationToken);
    }

    public async Task<IEnumerable<RollingStock>> GetAllWithDetailsAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        // Unlike GetFullDetailsAsync, this loads MaintenanceRecords with no sort order.
        return await _dbSet
            .Include(rs => rs.Location)
            .Include(rs => rs.MaintenanceRecords)
            .Where(rs => rs.OrganizationId == organizationId)
            .OrderBy(rs => rs.RoadName)
            .ThenBy(rs => rs.RoadNumber)
            .ToListAsync(cancellationToken);
    }

    public async Task<RollingStock?> GetByIdWithDetailsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Loads four navigations in one query: Location, unsorted MaintenanceRecords, Category and
        // SubType.
        return await _dbSet
            .Include(rs => rs.Location)
            .Include(rs => rs.MaintenanceRecords)
            .Include(rs => rs.Category)
            .Include(rs => rs.SubType)
            .FirstOrDefaultAsync(rs => rs.Id == id, cancellationToken);
    }

    public async Task<IEnumerable<RollingStock>> GetByScaleAsync(Guid organizationId, string scale, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Where(rs => rs.OrganizationId == organizationId && rs.Scale == scale)
            .OrderBy(rs => rs.RoadName)
            .ThenBy(rs => rs.RoadNumber)
            .ToListAsync(cancellationToken);
    }

    public async Task<IEnumerable<RollingStock>> GetByManufacturerAsync(Guid organizationId, string manufacturer, CancellationToken cancellationToken = default)
    {
        // Manufacturer is a substring match, but unlike the searches neither side is lowered, so
        // case handling is left to the database comparison. The null check drops cars with no
        // Manufacturer.
        return await _dbSet
            .Where(rs => rs.OrganizationId == organizationId && rs.Manufacturer != null && rs.Manufacturer.Contains(manufacturer))
            .OrderBy(rs => rs.RoadName)
            .ThenBy(rs => rs.RoadNumber)
            .ToListAsync(cancellationToken);
    }

    public async Task<IEnumerable<RollingStock>> GetByStatusAsync(Guid organizationId, string status, CancellationToken cancellationToken = default)
    {
        // ServiceStatus is compared as a plain string and must be exactly equal.
        return await _dbSet
            .Where(rs => rs.OrganizationId == organizationId && rs.ServiceStatus == status)
            .OrderBy(rs => rs.RoadName)
            .ThenBy(rs => rs.RoadNumber)
            .ToListAsync(cancellationToken);
    }

    public async Task<Dictionary<string, int>> GetCountByScaleAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        // Grouping and counting run in the database, and each Scale maps to its number of cars:
        // three HO cars and one N car give {HO: 3, N: 1}.
        return await _dbSet
            .Where(rs => rs.OrganizationId == organizationId)
            .GroupBy(rs => rs.Scale)
            .Select(g => new { Scale = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Scale, x => x.Count, cancellationToken);
    }

    public async Task<Dictionary<string, int>> GetCountByStatusAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        // Rows with a null ServiceStatus are removed first, because a null key would make
        // ToDictionaryAsync throw; cars with no status are simply not counted.
        return await _dbSet
            .Where(rs => rs.OrganizationId == organizationId && rs.ServiceStatus != null)
            .GroupBy(rs => rs.ServiceStatus)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Status, x => x.Count, cancellationToken);
    }

    /// <summary>
    /// Returns one page of matches together with the number of matches across all pages.
    /// </summary>
    public async Task<(IEnumerable<RollingStock> Items, int TotalCount)> SearchWithCriteriaAsync(
        Guid organizationId,
        string? searchTerm = null,
        RollingStockType? type = null,
        string? scale = null,
        string? manufacturer = null,
        ItemCondition? condition = null,
        Guid? locationId = null,
        List<string>? tags = null,
        decimal? minValue = null,
        decimal? maxValue = null,
        bool? hasPhotos = null,
        bool? hasDcc = null,
        bool? hasSound = null,
        int page = 1,
        int pageSize = 25,
        string sortBy = "CreatedAt",
        bool sortDescending = false,
        CancellationToken cancellationToken = default)
    {
        // Every query starts scoped to the organization. Each optional filter below is skipped
        // when its argument is null, or blank for strings, and is otherwise ANDed on.
        var query = _dbSet.AsQueryable().Where(rs => rs.OrganizationId == organizationId);

        // Free-form search
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // Same case-insensitive six-column match as the first SearchAsync.
            searchTerm = searchTerm.ToLower();
            query = query.Where(rs =>
                (rs.RoadName != null && rs.RoadName.ToLower().Contains(searchTerm)) ||
                (rs.RoadNumber != null && rs.RoadNumber.ToLower().Contains(searchTerm)) ||
                (rs.ReportingMark != null && rs.ReportingMark.ToLower().Contains(searchTerm)) ||
                (rs.Manufacturer != null && rs.Manufacturer.ToLower().Contains(searchTerm)) ||
                (rs.ModelNumber != null && rs.ModelNumber.ToLower().Contains(searchTerm)) ||
                (rs.Notes != null && rs.Notes.ToLower().Contains(searchTerm)));
        }

        // Type filter
        if (type.HasValue)
            query = query.Where(rs => rs.Type == type.Value);

        // Scale filter
        if (!string.IsNullOrWhiteSpace(scale))
            query = query.Where(rs => rs.Scale == scale);

        // Manufacturer filter (partial match)
        if (!string.IsNullOrWhiteSpace(manufacturer))
            query = query.Where(rs => rs.Manufacturer != null && rs.Manufacturer.Contains(manufacturer));

        // Condition filter
        if (condition.HasValue)
            query = query.Where(rs => rs.Condition == condition.Value);

        // Location filter
        if (locationId.HasValue)
            query = query.Where(rs => rs.LocationId == locationId.Value);

        // Value range filter
        if (minValue.HasValue)
            query = query.Where(rs => rs.CurrentValue >= minValue.Value);
        // Both bounds are inclusive: minValue 50 and maxValue 100 keep a car valued exactly 100.
        if (maxValue.HasValue)
            query = query.Where(rs => rs.CurrentValue <= maxValue.Value);

        // Decoder filters
        if (hasDcc.HasValue)
            query = query.Where(rs => rs.HasDcc == hasDcc.Value);
        // Each decoder flag filters both ways: true keeps cars that have the feature, false keeps
        // only cars without it.
        if (hasSound.HasValue)
            query = query.Where(rs => rs.HasSound == hasSound.Value);

        // Has photos filter
        if (hasPhotos.HasValue)
        {
            // Query photos for entities of type RollingStock
            var rollingStockIdsWithPhotos = _context.Photos
                .Where(p => p.EntityType == "RollingStock")
                .Select(p => p.EntityId)
                .Distinct();

            // The photo id query is not run separately but is embedded as a subquery. True keeps
            // cars whose Id appears among the EntityId values of RollingStock photos, and false
            // keeps cars with none.
            if (hasPhotos.Value)
                query = query.Where(rs => rollingStockIdsWithPhotos.Contains(rs.Id));
            else
                query = query.Where(rs => !rollingStockIdsWithPhotos.Contains(rs.Id));
        }

        // Tags filter (all tags must match)
        if (tags != null && tags.Any())
        {
            // One Where per tag ANDs them, so a car must carry every tag: tags ["blue",
            // "weathered"] keep only cars whose Tags contain both.
            foreach (var tag in tags)
            {
                // The foreach variable is fresh on each pass, so each lambda captures its own tag
                // rather than the last one.
                query = query.Where(rs => rs.Tags.Contains(tag));
            }
        }

        // Get total count before pagination
        var totalCount = await query.CountAsync(cancellationToken);

        // Apply sorting
        query = sortBy.ToLower() switch
        {
            "roadname" => sortDescending ? query.OrderByDescending(rs => rs.RoadName) : query.OrderBy(rs => rs.RoadName),
            "roadnumber" => sortDescending ? query.OrderByDescending(rs => rs.RoadNumber) : query.OrderBy(rs => rs.RoadNumber),
            "manufacturer" => sortDescending ? query.OrderByDescending(rs => rs.Manufacturer) : query.OrderBy(rs => rs.Manufacturer),
            "modelnumber" => sortDescending ? query.OrderByDescending(rs => rs.ModelNumber) : query.OrderBy(rs => rs.ModelNumber),
            "scale" => sortDescending ? query.OrderByDescending(rs => rs.Scale) : query.OrderBy(rs => rs.Scale),
            "type" => sortDescending ? query.OrderByDescending(rs => rs.Type) : query.OrderBy(rs => rs.Type),
            "condition" => sortDescending ? query.OrderByDescending(rs => rs.Condition) : query.OrderBy(rs => rs.Condition),
            "currentvalue" => sortDescending ? query.OrderByDescending(rs => rs.CurrentValue) : query.OrderBy(rs => rs.CurrentValue),
            "purchasedate" => sortDescending ? query.OrderByDescending(rs => rs.PurchaseDate) : query.OrderBy(rs => rs.PurchaseDate),
            "updatedat" => sortDescending ? query.OrderByDescending(rs => rs.UpdatedAt) : query.OrderBy(rs => rs.UpdatedAt),
            _ => sortDescending ? query.OrderByDescending(rs => rs.CreatedAt) : query.OrderBy(rs => rs.CreatedAt)
        };

        // Apply pagination
        var items = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Include(rs => rs.Location)
            .ToListAsync(cancellationToken);

        // TotalCount was taken after all filters but before sorting and paging, so it counts every
        // match. Items holds only the requested page, sorted by a case-insensitive sortBy key that
        // falls back to CreatedAt when unknown. The page skips (page - 1) * pageSize rows: page 3
        // with pageSize 25 skips 50 and returns rows 51 to 75, with Location loaded.
        return (items, totalCount);
    }
}
