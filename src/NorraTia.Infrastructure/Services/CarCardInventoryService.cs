/*
 * Turns rolling-stock inventory items into car cards on a layout, keeps the two linked, and
 * reports how well they match. Every query is scoped to the organization taken from the
 * current-user service, and each single-item operation looks up its records, changes them through
 * entity methods, saves, and returns a Result. The bulk and bootstrap operations loop over the
 * single-card creation method, which saves on every call. The location sync and status report read
 * the car-card links that those operations set up.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for linking CarCard records to RollingStock inventory items.
/// Enables synchronization between car cards and inventory management.
/// </summary>
public class CarCardInventoryService : ICarCardInventoryService
{
    /// <summary>
    /// Database context shared by every method; each public operation saves its own changes and
    /// never relies on a caller to save.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Source of the organization id used to scope every lookup, so records of other organizations
    /// read as not found.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CarCardInventoryService> _logger;

    public CarCardInventoryService(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<CarCardInventoryService> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Creates a CarCard from an existing RollingStock inventory item.
    /// </summary>
    public async Task<Result<CarCard>> CreateCarCardFromInventoryAsync(
        Guid rollingStockId,
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // Read once at the start and used for both the rolling-stock and layout lookups below.
        var organizationId = _currentUserService.OrganizationId;

        // Verify rolling stock exists and belongs to organization
        var rollingStock = await _context.RollingStocks
            .FirstOrDefaultAsync(r => r.Id == rollingStockId && r.OrganizationId == organizationId, cancellationToken);

        // A missing item and one owned by another organization give the same failure, because the
        // lookup filters on both.
        if (rollingStock is null)
        {
            return Result<CarCard>.Failure("Rolling stock item not found");
        }

        // Check if a car card already exists for this rolling stock on this layout
        var existingCard = await _context.CarCards
            .FirstOrDefaultAsync(c => c.RollingStockId == rollingStockId && c.LayoutId == layoutId, cancellationToken);

        // Runs before the layout lookup, so a duplicate is reported even if the layout later turns
        // out to be missing.
        if (existingCard is not null)
        {
            return Result<CarCard>.Failure($"Car card already exists for {rollingStock.ReportingMark} on this layout");
        }

        // Verify layout exists
        var layout = await _context.Layouts
            .FirstOrDefaultAsync(l => l.Id == layoutId && l.OrganizationId == organizationId, cancellationToken);

        // Checks run in a fixed order: inventory item, duplicate card, layout, then reporting
        // marks, and the first failure is returned with nothing saved.
        if (layout is null)
        {
            return Result<CarCard>.Failure("Layout not found");
        }

        // Validate required fields from inventory item
        if (string.IsNullOrWhiteSpace(rollingStock.ReportingMark))
        {
            // The reporting mark becomes the card's reporting marks and is the input to
            // ExtractHomeRoad, so a blank one is rejected here.
            return Result<CarCard>.Failure("Rolling stock item has no reporting marks");
        }

        // Create car card from rolling stock
        var carCard = CarCard.Create(
            organizationId,
            layoutId,
            rollingStock.ReportingMark,
            rollingStock.AarType ?? "XM", // Default freight box car
            rollingStock.TypeOverride ?? "Freight Car",
            ExtractHomeRoad(rollingStock.ReportingMark),
            rollingStockId,
            rollingStock.RoadNumber,
            null);

        // The card is saved right away, so in a bulk call every card that succeeded is already
        // stored even if later items fail.
        _context.CarCards.Add(carCard);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created car card {ReportingMarks} from inventory item {RollingStockId}",
            carCard.ReportingMarks, rollingStockId);

        return Result<CarCard>.Success(carCard);
    }

    /// <summary>
    /// Bulk creates CarCards from multiple inventory items.
    /// </summary>
    public async Task<Result<BulkCarCardResult>> CreateCarCardsFromInventoryBulkAsync(
        IEnumerable<Guid> rollingStockIds,
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // Materialized once so the input is enumerated only once and its count can be reported as
        // TotalRequested.
        var ids = rollingStockIds.ToList();

        var createdCards = new List<CarCard>();
        var errors = new List<BulkCarCardError>();

        foreach (var rollingStockId in ids)
        {
            // Each id goes through the full single-item checks and its own save, so one failure
            // never stops the loop. For example, three ids where one is not found give
            // TotalRequested 3, SuccessCount 2 and FailedCount 1.
            var createResult = await CreateCarCardFromInventoryAsync(rollingStockId, layoutId, cancellationToken);
            
            if (createResult.IsSuccess)
            {
                createdCards.Add(createResult.Value!);
            }
            else
            {
                errors.Add(new BulkCarCardError
                {
                    RollingStockId = rollingStockId,
                    ErrorMessage = createResult.Error ?? "Unknown error"
                });
            }
        }

        // The overall result is always a success; failures of single items are reported only
        // through the Errors list.
        return Result<BulkCarCardResult>.Success(new BulkCarCardResult
        {
            TotalRequested = ids.Count,
            SuccessCount = createdCards.Count,
            FailedCount = errors.Count,
            CreatedCarCards = createdCards,
            Errors = errors
        });
    }

    /// <summary>
    /// Links an existing CarCard to a RollingStock item.
    /// </summary>
    public async Task<Result<CarCard>> LinkCarCardToInventoryAsync(
        Guid carCardId,
        Guid rollingStockId,
        CancellationToken cancellationToken = default)
    {
        // Both the card and the inventory item must belong to the current organization before the
        // link is made.
        var organizationId = _currentUserService.OrganizationId;

        var carCard = await _context.CarCards
            .FirstOrDefaultAsync(c => c.Id == carCardId && c.OrganizationId == organizationId, cancellationToken);

        if (carCard is null)
        {
            return Result<CarCard>.Failure("Car card not found");
        }

        var rollingStock = await _context.RollingStocks
            .FirstOrDefaultAsync(r => r.Id == rollingStockId && r.OrganizationId == organizationId, cancellationToken);

        if (rollingStock is null)
        {
            return Result<CarCard>.Failure("Rolling stock item not found");
        }

        // Only the card's foreign key changes; the rolling-stock record is left as it is.
        carCard.LinkToRollingStock(rollingStockId);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Linked car card {CarCardId} to rolling stock {RollingStockId}",
            carCardId, rollingStockId);

        return Result<CarCard>.Success(carCard);
    }

    /// <summary>
    /// Unlinks a CarCard from its RollingStock item.
    /// </summary>
    public async Task<Result<CarCard>> UnlinkCarCardFromInventoryAsync(
        Guid carCardId,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;

        var carCard = await _context.CarCards
            .FirstOrDefaultAsync(c => c.Id == carCardId && c.OrganizationId == organizationId, cancellationToken);

        if (carCard is null)
        {
            return Result<CarCard>.Failure("Car card not found");
        }

        // Called whether or not the card is currently linked; no check is made for an existing
        // link first.
        carCard.UnlinkFromRollingStock();
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Unlinked car card {CarCardId} from rolling stock", carCardId);

        return Result<CarCard>.Success(carCard);
    }

    /// <summary>
    /// Syncs CarCard with current RollingStock data.
    /// </summary>
    public async Task<Result<CarCard>> SyncCarCardFromInventoryAsync(
        Guid carCardId,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;

        // The linked rolling stock is loaded with the card because the sync reads its fields
        // directly.
        var carCard = await _context.CarCards
            .Include(c => c.RollingStock)
            .FirstOrDefaultAsync(c => c.Id == carCardId && c.OrganizationId == organizationId, cancellationToken);

        if (carCard is null)
        {
            return Result<CarCard>.Failure("Car card not found");
        }

        // A null navigation means the card has no link, so there is nothing to copy from.
        if (carCard.RollingStock is null)
        {
            return Result<CarCard>.Failure("Car card is not linked to a rolling stock item");
        }

        // Update from rolling stock
        carCard.SyncFromRollingStock(
            carCard.RollingStock.ReportingMark,
            carCard.RollingStock.AarType ?? carCard.AarCarType,
            carCard.RollingStock.TypeOverride ?? carCard.CarTypeDescription,
            carCard.RollingStock.Weight != null ? (int)carCard.RollingStock.Weight : null);

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Synced car card {CarCardId} from rolling stock {RollingStockId}", 
            carCardId, carCard.RollingStockId);

        return Result<CarCard>.Success(carCard);
    }

    /// <summary>
    /// Gets rolling stock items that don't have a car card yet.
    /// </summary>
    public async Task<List<RollingStockSummary>> GetUnassignedRollingStockAsync(
        Guid layoutId,
        CarTypeFilter? filter = null,
        CancellationToken cancellationToken = default)
    {
        // The organization filter below applies to the inventory items; the assigned-id lookup is
        // scoped by layout only.
        var organizationId = _currentUserService.OrganizationId;

        // Get IDs of rolling stock already linked to cars on this layout
        var assignedIds = await _context.CarCards
            .Where(c => c.LayoutId == layoutId && c.RollingStockId.HasValue)
            .Select(c => c.RollingStockId!.Value)
            .ToListAsync(cancellationToken);

        // Query active rolling stock items not already assigned
        var query = _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId)
            .Where(r => r.DeletedAt == null)
            .Where(r => !assignedIds.Contains(r.Id));

        // Apply filters if provided
        if (filter is not null)
        {
            // Each filter is applied only when set, and the filters combine with AND. An empty
            // string counts as not set.
            if (!string.IsNullOrEmpty(filter.AarType))
            {
                query = query.Where(r => r.AarType == filter.AarType);
            }

            if (!string.IsNullOrEmpty(filter.TypeOverrideDescription))
            {
                // Matches any override that contains the filter text as a substring; items with no
                // override never match.
                query = query.Where(r => r.TypeOverride != null && 
                    r.TypeOverride.Contains(filter.TypeOverrideDescription));
            }

            // Only an explicit true narrows the list; false and null both leave all types in.
            if (filter.FreightCarsOnly == true)
            {
                query = query.Where(r => r.Type == RollingStockType.FreightCar);
            }
        }

        // Sorted by reporting mark. The card type falls back to "Unknown" and the thumbnail is
        // always null.
        return await query
            .OrderBy(r => r.ReportingMark)
            .Select(r => new RollingStockSummary
            {
                Id = r.Id,
                ReportingMarks = r.ReportingMark,
                CarType = r.TypeOverride ?? "Unknown",
                AarCode = r.AarType,
                HomeRoad = ExtractHomeRoadStatic(r.ReportingMark),
                Capacity = (int?)r.Weight,
                ThumbnailUrl = null,
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Gets all linked CarCard-RollingStock pairs for sync status.
    /// </summary>
    public async Task<List<CarCardInventoryLink>> GetLinkedCarCardsAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // Lists only cards that have a rolling-stock id, so unlinked cards never show up here.
        var organizationId = _currentUserService.OrganizationId;

        return await _context.CarCards
            .Where(c => c.LayoutId == layoutId && c.OrganizationId == organizationId)
            .Where(c => c.RollingStockId.HasValue)
            .Include(c => c.RollingStock)
            .Select(c => new CarCardInventoryLink
            {
                CarCardId = c.Id,
                CarCardReportingMarks = c.ReportingMarks,
                RollingStockId = c.RollingStockId!.Value,
                InventoryReportingMarks = c.RollingStock != null ? c.RollingStock.ReportingMark : "",
                IsInSync = c.RollingStock != null && c.ReportingMarks == c.RollingStock.ReportingMark,
                LastSyncedAt = c.UpdatedAt,
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Shared helper: Extracts home road from reporting marks (e.g., "BNSF 123456" -> "BNSF").
    /// </summary>
    private static string ExtractHomeRoad(string reportingMarks)
    {
        // Blank input gives "UNKN".
        if (string.IsNullOrWhiteSpace(reportingMarks))
            return "UNKN";

        // The first token before a space, hyphen or underscore is used when it has at least two
        // characters. For example, "up-1234" splits into "up" and "1234" and returns "UP". Split
        // always returns at least one element.
        var parts = reportingMarks.Split(new[] { ' ', '-', '_' });
        if (parts.Length > 0 && parts[0].Length >= 2)
        {
            return parts[0].ToUpperInvariant();
        }

        // Reached when the first token has fewer than two characters. For "X 55" the first token
        // is "X", so the first four characters "X 55" are returned in upper case; input shorter
        // than four characters is returned whole in upper case.
        return reportingMarks.Length >= 4 
            ? reportingMarks[..4].ToUpperInvariant() 
            : reportingMarks.ToUpperInvariant();
    }

    /// <summary>
    /// Static wrapper for use in LINQ projections.
    /// </summary>
    private static string ExtractHomeRoadStatic(string reportingMarks)
    {
        // Forwards straight to ExtractHomeRoad, so both give the same result.
        return ExtractHomeRoad(reportingMarks);
    }

    /// <summary>
    /// Bootstraps a working session from inventory: bulk-creates CarCards from unassigned
    /// inventory items matching the filter, then optionally randomizes their starting locations
    /// across the layout's industries.
    /// </summary>
    public async Task<SessionBootstrapResult> BootstrapSessionFromInventoryAsync(
        Guid layoutId,
        SessionBootstrapOptions options,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        var warnings = new List<string>();
        // The waybill counter is never incremented in this method, so WaybillsGenerated is
        // reported as zero.
        int created = 0, skipped = 0, waybills = 0, distributed = 0;

        // 1. Get unassigned inventory items matching filter
        CarTypeFilter? filter = options.FreightCarsOnly
            ? new CarTypeFilter { FreightCarsOnly = true }
            : null;

        var unassigned = await GetUnassignedRollingStockAsync(layoutId, filter, cancellationToken);

        foreach (var item in unassigned)
        {
            // Each candidate goes back through the full single-item checks, so an item that has a
            // blank reporting mark, for example, is skipped with a warning and the rest still go
            // through.
            var cardResult = await CreateCarCardFromInventoryAsync(item.Id, layoutId, cancellationToken);
            if (cardResult.IsSuccess)
            {
                created++;
            }
            else
            {
                skipped++;
                warnings.Add($"Skipped {item.ReportingMarks}: {cardResult.Error}");
            }
        }

        // 2. Randomize car locations across open industries
        if (options.RandomizeCarLocations && created > 0)
        {
            var industries = await _context.LayoutIndustries
                .Where(i => i.LayoutId == layoutId && i.OrganizationId == organizationId && i.DeletedAt == null)
                .ToListAsync(cancellationToken);

            if (industries.Count > 0)
            {
                // Picks every card on the layout with no current location, not only the cards
                // created above, so earlier cards with no location are placed too.
                var cards = await _context.CarCards
                    .Where(c => c.LayoutId == layoutId
                        && c.OrganizationId == organizationId
                        && c.CurrentLocationId == null
                        && c.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                var random = new Random();
                foreach (var card in cards)
                {
                    // Next(n) returns an index from 0 to n-1, so with three industries each card
                    // gets index 0, 1 or 2; several cards may land at the same industry.
                    var industry = industries[random.Next(industries.Count)];
                    card.MoveTo(industry.Id, industry.Name);
                    distributed++;
                }

                // One save covers all the moves, while card creation above saved once per card.
                await _context.SaveChangesAsync(cancellationToken);
            }
            else
            {
                warnings.Add("No industries found on layout to distribute cars to.");
            }
        }

        _logger.LogInformation(
            "Bootstrap session for layout {LayoutId}: {Created} created, {Skipped} skipped, {Distributed} distributed",
            layoutId, created, skipped, distributed);

        return new SessionBootstrapResult
        {
            CarCardsCreated = created,
            CarCardsSkipped = skipped,
            WaybillsGenerated = waybills,
            CarsDistributed = distributed,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Syncs CarCard current locations back to the inventory StorageLocation field
    /// for all linked cars on the specified layout.
    /// </summary>
    public async Task<SyncResult> SyncLocationsToInventoryAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        // Each linked card adds one to exactly one of these three counters.
        int updated = 0, alreadyInSync = 0, syncSkipped = 0;

        var linkedCards = await _context.CarCards
            .Where(c => c.LayoutId == layoutId
                && c.OrganizationId == organizationId
                && c.RollingStockId.HasValue
                && c.DeletedAt == null)
            .Include(c => c.CurrentLocation)
            .ToListAsync(cancellationToken);

        foreach (var card in linkedCards)
        {
            // The query already requires a rolling-stock id, so this only protects the Value
            // access below.
            if (!card.RollingStockId.HasValue)
            {
                syncSkipped++;
                continue;
            }

            // One database lookup per card, scoped to the organization; an item that is missing or
            // belongs to another organization is skipped.
            var rollingStock = await _context.RollingStocks
                .FirstOrDefaultAsync(r => r.Id == card.RollingStockId.Value && r.OrganizationId == organizationId, cancellationToken);

            if (rollingStock is null)
            {
                syncSkipped++;
                continue;
            }

            // The free-text location description is preferred over the name of the linked location
            // record.
            var newLocation = card.CurrentLocationDescription
                ?? card.CurrentLocation?.Name;

            // A card with no location at all is counted as already in sync, and the inventory
            // location is left unchanged.
            if (newLocation is not null && newLocation != rollingStock.StorageLocation)
            {
                rollingStock.UpdateStorageLocation(newLocation);
                updated++;
            }
            else
            {
                alreadyInSync++;
            }
        }

        // The save runs only when at least one storage location changed.
        if (updated > 0)
        {
            await _context.SaveChangesAsync(cancellationToken);
        }

        _logger.LogInformation(
            "Location sync for layout {LayoutId}: {Updated} updated, {InSync} in sync, {Skipped} skipped",
            layoutId, updated, alreadyInSync, syncSkipped);

        return new SyncResult
        {
            ItemsUpdated = updated,
            ItemsAlreadyInSync = alreadyInSync,
            ItemsSkipped = syncSkipped
        };
    }

    /// <summary>
    /// Gets a report of CarCard-to-Inventory link status for a layout.
    /// </summary>
    public async Task<SyncStatusReport> GetSyncStatusAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;

        // Only the fields the counts need are projected, with the inventory mark null when no
        // rolling stock is linked.
        var carCards = await _context.CarCards
            .Where(c => c.LayoutId == layoutId && c.OrganizationId == organizationId && c.DeletedAt == null)
            .Select(c => new
            {
                c.Id,
                c.RollingStockId,
                c.ReportingMarks,
                RollingStockMark = c.RollingStock != null ? c.RollingStock.ReportingMark : null,
                c.UpdatedAt,
            })
            .ToListAsync(cancellationToken);

        var totalCarCards = carCards.Count;
        var linkedCount = carCards.Count(c => c.RollingStockId.HasValue);
        // Every non-deleted card is either linked or unlinked. For example, five cards with three
        // linked give two unlinked.
        var unlinkedCount = totalCarCards - linkedCount;
        // A linked card counts as out of sync only when its inventory mark was loaded and differs
        // from the card's marks, so a link whose inventory item did not load is not counted.
        var outOfSyncCount = carCards.Count(c =>
            c.RollingStockId.HasValue && c.RollingStockMark is not null && c.ReportingMarks != c.RollingStockMark);

        // The newest UpdatedAt among linked cards is reported as the last sync time.
        DateTime? lastSyncedAt = carCards
            .Where(c => c.RollingStockId.HasValue)
            .Select(c => c.UpdatedAt)
            .OrderByDescending(d => d)
            .FirstOrDefault();

        return new SyncStatusReport
        {
            TotalCarCards = totalCarCards,
            LinkedCount = linkedCount,
            UnlinkedCount = unlinkedCount,
            OutOfSyncCount = outOfSyncCount,
            LastSyncedAt = lastSyncedAt,
        };
    }
}
