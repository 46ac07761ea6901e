/*
 * Finds reference data for a piece of rolling stock in three stores: the confirmed master product
 * catalog, the user-fed community product catalog and the prototype equipment set.
 * FindReferenceAsync tries fixed strategies in order, returns the first hit and caches it in
 * memory, and EnrichFromReferenceAsync uses that result to fill empty fields on a RollingStock.
 * SearchReferencesAsync queries all three stores, scores each candidate, then merges and ranks
 * them, while ContributeToReferenceAsync writes a user's item into the community catalog. The
 * remaining methods count the reference stores, check manufacturer and railroad names against
 * their tables, and value a product from market sale history. All of this runs on one injected
 * TenantDbContext and one shared IMemoryCache.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Equipment reference data service with multi-tier lookup.
/// </summary>
public class EquipmentReferenceService : IEquipmentReferenceService
{
    /// <summary>
    /// The one context behind every query. ContributeToReferenceAsync is the only method here that
    /// calls SaveChangesAsync; changes that EnrichFromReferenceAsync makes to a RollingStock are
    /// left for the caller to save.
    /// </summary>
    private readonly TenantDbContext _context;
    /// <summary>
    /// Only FindReferenceAsync reads and writes this cache. Misses are never stored, so a lookup
    /// that finds nothing queries the database again on every call.
    /// </summary>
    private readonly IMemoryCache _cache;
    private readonly ILogger<EquipmentReferenceService> _logger;
    
    /// <summary>
    /// The TimeSpan overload of Set gives an absolute expiry relative to now, so a cached result is
    /// dropped 30 minutes after it was stored, however often it is read.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Keeps this service's keys apart from other entries in the shared memory cache.
    /// </summary>
    private const string CacheKeyPrefix = "equipment_ref:";

    public EquipmentReferenceService(
        TenantDbContext context,
        IMemoryCache cache,
        ILogger<EquipmentReferenceService> logger)
    {
        _context = context;
        _cache = cache;
        _logger = logger;
    }

    #region Reference Lookup

    /// <summary>
    /// Runs up to four strategies in a fixed order: UPC, then manufacturer plus catalog number,
    /// then reporting mark, then manufacturer plus SKU. A strategy runs only when its inputs are
    /// non-blank, and the first non-null result is cached and returned, so later strategies are
    /// never tried. For example, a lookup whose UPC finds nothing but whose manufacturer and
    /// catalog number match returns the catalog result without trying the reporting mark or SKU.
    /// </summary>
    public async Task<EquipmentReferenceResult?> FindReferenceAsync(
        EquipmentReferenceLookup lookup,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Finding equipment reference: ReportingMark={ReportingMark}, Manufacturer={Manufacturer}, UPC={UPC}",
            lookup.ReportingMark, lookup.Manufacturer, lookup.UpcBarcode);

        // Check cache first
        var cacheKey = BuildCacheKey(lookup);
        // A hit skips every database query, including strategies that might now find a different
        // record after the data changed within the cache window.
        if (_cache.TryGetValue<EquipmentReferenceResult>(cacheKey, out var cached))
        {
            _logger.LogDebug("Cache hit for equipment reference: {CacheKey}", cacheKey);
            return cached;
        }

        // Stays null unless a strategy finds something. Each strategy block returns as soon as it
        // hits, so this value is only read inside those blocks.
        EquipmentReferenceResult? result = null;

        // Strategy 1: UPC lookup (highest confidence)
        if (!string.IsNullOrWhiteSpace(lookup.UpcBarcode))
        {
            // The raw UPC is passed through untrimmed, and FindByUpcAsync compares it exactly, so
            // surrounding spaces make it miss.
            result = await FindByUpcAsync(lookup.UpcBarcode, cancellationToken);
            if (result != null)
            {
                _logger.LogInformation("Found reference by UPC: {UPC} from {Source}", 
                    lookup.UpcBarcode, result.Source);
                CacheResult(cacheKey, result);
                return result;
            }
        }

        // Strategy 2: Catalog number match
        if (!string.IsNullOrWhiteSpace(lookup.CatalogNumber) && !string.IsNullOrWhiteSpace(lookup.Manufacturer))
        {
            // Needs both values, because the catalog number alone is not unique across
            // manufacturers. Both are trimmed and upper-cased inside the finder.
            result = await FindByCatalogNumberAsync(lookup.Manufacturer, lookup.CatalogNumber, cancellationToken);
            if (result != null)
            {
                _logger.LogInformation("Found reference by catalog number: {Manufacturer} {CatalogNumber} from {Source}",
                    lookup.Manufacturer, lookup.CatalogNumber, result.Source);
                CacheResult(cacheKey, result);
                return result;
            }
        }

        // Strategy 3: Reporting mark + road number (for variations/prototypes)
        if (!string.IsNullOrWhiteSpace(lookup.ReportingMark))
        {
            // Road number and scale are optional refinements. A missing road number widens the
            // match to any number under the mark.
            result = await FindByReportingMarkAsync(
                lookup.ReportingMark, 
                lookup.RoadNumber,
                lookup.Scale,
                cancellationToken);
            if (result != null)
            {
                _logger.LogInformation("Found prototype reference: {ReportingMark} {RoadNumber} from {Source}",
                    lookup.ReportingMark, lookup.RoadNumber, result.Source);
                CacheResult(cacheKey, result);
                return result;
            }
        }

        // Strategy 4: Manufacturer SKU match
        if (!string.IsNullOrWhiteSpace(lookup.Sku) && !string.IsNullOrWhiteSpace(lookup.Manufacturer))
        {
            // SKU is tried last and only against the community catalog, the only store searched
            // here by SKU.
            result = await FindBySkuAsync(lookup.Manufacturer, lookup.Sku, cancellationToken);
            if (result != null)
            {
                _logger.LogInformation("Found reference by SKU: {Manufacturer} {Sku} from {Source}",
                    lookup.Manufacturer, lookup.Sku, result.Source);
                CacheResult(cacheKey, result);
                return result;
            }
        }

        // The miss is not cached, unlike every hit above.
        _logger.LogInformation("No equipment reference found for lookup");
        return null;
    }

    /// <summary>
    /// Each of the three sources returns up to maxResults rows, so as many as three times
    /// maxResults candidates are merged. For example, with maxResults 10, up to 30 are scored,
    /// those below MinimumConfidence are dropped, and the best 10 are kept. The sources run one
    /// after another because a single DbContext cannot run overlapping queries.
    /// </summary>
    public async Task<List<EquipmentReferenceMatch>> SearchReferencesAsync(
        EquipmentReferenceSearch search,
        int maxResults = 10,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Searching equipment references: Query={Query}, Manufacturer={Manufacturer}",
            search.FreeTextQuery, search.Manufacturer);

        var matches = new List<EquipmentReferenceMatch>();

        // Search MasterProductCatalog
        var masterMatches = await SearchMasterProductCatalogAsync(search, maxResults, cancellationToken);
        // Master rows go into the list first. The LINQ sort below is stable, so on equal scores
        // master matches stay ahead of community matches, and community matches ahead of
        // prototypes.
        matches.AddRange(masterMatches);

        // Search CommunityProductCatalog
        var communityMatches = await SearchCommunityProductCatalogAsync(search, maxResults, cancellationToken);
        matches.AddRange(communityMatches);

        // Search prototypes
        var prototypeMatches = await SearchPrototypeEquipmentAsync(search, maxResults, cancellationToken);
        matches.AddRange(prototypeMatches);

        // Filter and sort by score
        var result = matches
            .Where(m => m.MatchScore >= search.MinimumConfidence)
            .OrderByDescending(m => m.MatchScore)
            .Take(maxResults)
            .ToList();

        _logger.LogInformation("Found {Count} equipment reference matches", result.Count);
        return result;
    }

    #endregion

    #region Enrichment Methods

    /// <summary>
    /// Looks up the best reference for the item with FindReferenceAsync and fills only fields that
    /// are empty on the item, never overwriting one. The item is changed in memory only. Success is
    /// false both when no reference is found and when one is found but adds nothing.
    /// </summary>
    public async Task<EnrichmentResult> EnrichFromReferenceAsync(
        RollingStock item,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Enriching RollingStock {Id} from reference data", item.Id);

        // Sku is not set on this lookup, so the SKU strategy never runs for enrichment. The cache
        // key is built from these same values, so a repeat enrichment of an unchanged item is
        // served from cache.
        var lookup = new EquipmentReferenceLookup
        {
            ReportingMark = item.ReportingMark,
            RoadNumber = item.RoadNumber,
            Manufacturer = item.Manufacturer,
            CatalogNumber = item.CatalogNumber,
            UpcBarcode = item.UpcBarcode,
            Scale = item.Scale,
            RoadName = item.RoadName,
            Type = item.Type
        };

        var reference = await FindReferenceAsync(lookup, cancellationToken);
        if (reference == null)
        {
            return new EnrichmentResult
            {
                Success = false,
                FieldsEnriched = 0,
                Message = "No reference data found for this equipment"
            };
        }

        // Names of the filled fields, reported back in the result and written to the log.
        var enrichedFields = new List<string>();

        // Enrich missing manufacturer info
        if (string.IsNullOrWhiteSpace(item.Manufacturer) && !string.IsNullOrWhiteSpace(reference.Manufacturer))
        {
            // UpdateTechnicalSpecs takes all four specs at once, so the item's current values are
            // passed back for the three that should not change. Each later call reads the item
            // again, so a manufacturer filled here is passed on in the calls below.
            item.UpdateTechnicalSpecs(reference.Manufacturer, item.ModelNumber, item.ManufacturerSku, item.YearManufactured);
            enrichedFields.Add("Manufacturer");
        }

        // Enrich missing model number
        if (string.IsNullOrWhiteSpace(item.ModelNumber) && !string.IsNullOrWhiteSpace(reference.Model))
        {
            // Model is filled only by MapPrototypeToResult, so this step can run only when the
            // reference came from prototype equipment.
            item.UpdateTechnicalSpecs(item.Manufacturer, reference.Model, item.ManufacturerSku, item.YearManufactured);
            enrichedFields.Add("ModelNumber");
        }

        // Enrich missing year
        if (!item.YearManufactured.HasValue && reference.YearBuilt.HasValue)
        {
            // YearBuilt is also set only by the prototype mapping, so catalog references never
            // fill the year.
            item.UpdateTechnicalSpecs(item.Manufacturer, item.ModelNumber, item.ManufacturerSku, reference.YearBuilt);
            enrichedFields.Add("YearBuilt");
        }

        // Link to prototype if the reference points to one
        if (reference.PrototypeId.HasValue && !item.PrototypeId.HasValue)
        {
            // Only prototype references carry a PrototypeId, equal to their SourceId. The
            // reference's confidence, 0.95 for prototypes, is passed along with the link.
            item.LinkToPrototype(reference.PrototypeId.Value, reference.Confidence);
            enrichedFields.Add("PrototypeId");
        }

        _logger.LogInformation(
            "Enriched {Count} fields for RollingStock {Id}: {Fields}",
            enrichedFields.Count, item.Id, string.Join(", ", enrichedFields));

        // FieldsEnriched is between 0 and 4, one for each block above.
        return new EnrichmentResult
        {
            Success = enrichedFields.Count > 0,
            FieldsEnriched = enrichedFields.Count,
            EnrichedFields = enrichedFields,
            SourceReference = reference,
            Message = enrichedFields.Count > 0 
                ? $"Enriched {enrichedFields.Count} fields from {reference.Source}" 
                : "No new fields to enrich"
        };
    }

    /// <summary>
    /// Records the item in the community catalog, matched on manufacturer and SKU. The manufacturer
    /// defaults to "Unknown". The SKU is the catalog number, else the manufacturer SKU, else the
    /// reporting mark. A match only has its contribution count raised, and the contribution level
    /// matters only when a new entry is created.
    /// </summary>
    public async Task<ContributionResult> ContributeToReferenceAsync(
        RollingStock item,
        ContributionLevel level,
        Guid contributorUserId,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Contributing RollingStock {Id} to community catalog, Level={Level}, User={UserId}",
            item.Id, level, contributorUserId);

        // Check if product already exists in community catalog
        var existing = await _context.CommunityProductCatalog
            .FirstOrDefaultAsync(c =>
                c.Manufacturer == (item.Manufacturer ?? "Unknown") &&
                c.Sku == (item.CatalogNumber ?? item.ManufacturerSku ?? item.ReportingMark) &&
                c.DeletedAt == null,
                cancellationToken);

        // An existing row's verification and contributor fields are left unchanged, whatever level
        // this contributor gives.
        if (existing != null)
        {
            // Update existing entry with additional contribution
            existing.ContributionCount++;
            // ContributionCount feeds both the unverified confidence in
            // MapCommunityProductToResult and the bonus in CalculateCommunityMatchScore, so each
            // extra contribution can raise later scores.
            existing.UpdatedAt = DateTime.UtcNow;
            existing.UpdatedBy = contributorUserId.ToString();
            
            // Saves the tracked changes to the existing row. No new row is added on this path.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Updated existing community product {Id}, ContributionCount={Count}",
                existing.Id, existing.ContributionCount);

            // The message shows the count after the increment, so the second contribution reads
            // "contribution #2".
            return new ContributionResult
            {
                Success = true,
                CommunityProductCatalogId = existing.Id,
                WasNewEntry = false,
                WasUpdate = true,
                Message = $"Updated existing entry (contribution #{existing.ContributionCount})"
            };
        }

        // Create new community product catalog entry
        var newEntry = new CommunityProductCatalog
        {
            OrganizationId = item.OrganizationId,
            Manufacturer = item.Manufacturer ?? "Unknown",
            Sku = item.CatalogNumber ?? item.ManufacturerSku ?? item.ReportingMark,
            UpcBarcode = item.UpcBarcode,
            ProductName = item.Name,
            Scale = item.Scale,
            Type = item.Type.ToString(),
            RoadName = item.RoadName,
            RoadNumber = item.RoadNumber,
            Era = item.Era,
            HasDcc = item.HasDcc,
            HasSound = item.HasSound,
            ContributedByUserId = level == ContributionLevel.Anonymous ? null : contributorUserId,
            IsVerified = level == ContributionLevel.Verified,
            VerifiedByUserId = level == ContributionLevel.Verified ? contributorUserId : null,
            VerifiedAt = level == ContributionLevel.Verified ? DateTime.UtcNow : null,
            ContributionCount = 1,
            DataSource = "UserContribution",
            CreatedAt = DateTime.UtcNow,
            CreatedBy = contributorUserId.ToString()
        };

        // Adding and then saving is what writes the row. Its Id is read only after the save.
        _context.CommunityProductCatalog.Add(newEntry);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Created new community product {Id} from RollingStock {RollingStockId}",
            newEntry.Id, item.Id);

        return new ContributionResult
        {
            Success = true,
            CommunityProductCatalogId = newEntry.Id,
            WasNewEntry = true,
            WasUpdate = false,
            Message = "Successfully contributed to community catalog"
        };
    }

    #endregion

    #region Statistics

    /// <summary>
    /// Runs ten separate queries in turn on the same context. The figures are not taken from one
    /// snapshot, so rows changed between queries can make them disagree slightly.
    /// </summary>
    public async Task<ReferenceDataStats> GetStatsAsync(CancellationToken cancellationToken = default)
    {
        var prototypeCount = await _context.Set<PrototypeEquipment>()
            .Where(p => p.DeletedAt == null)
            .CountAsync(cancellationToken);

        var masterCount = await _context.MasterProductCatalog
            .Where(m => m.DeletedAt == null)
            .CountAsync(cancellationToken);

        var communityCount = await _context.CommunityProductCatalog
            .Where(c => c.DeletedAt == null)
            .CountAsync(cancellationToken);

        var verifiedCount = await _context.CommunityProductCatalog
            .Where(c => c.DeletedAt == null && c.IsVerified)
            .CountAsync(cancellationToken);

        // Adds up contributions over live community rows. A row that has been contributed three
        // times adds 3.
        var confirmationSum = await _context.CommunityProductCatalog
            .Where(c => c.DeletedAt == null)
            .SumAsync(c => c.ContributionCount, cancellationToken);

        // Rows with no scrape time are filtered out; ScrapedAt is nullable, so Max returns null on
        // an empty set instead of throwing.
        var lastScraped = await _context.Set<PrototypeEquipment>()
            .Where(p => p.DeletedAt == null && p.ScrapedAt != null)
            .MaxAsync(p => p.ScrapedAt, cancellationToken);

        // The cast to a nullable DateTime lets Max return null when no live community rows exist,
        // instead of throwing.
        var lastContributed = await _context.CommunityProductCatalog
            .Where(c => c.DeletedAt == null)
            .MaxAsync(c => (DateTime?)c.CreatedAt, cancellationToken);

        var manufacturerCount = await _context.Manufacturers
            .Where(m => m.DeletedAt == null)
            .CountAsync(cancellationToken);

        var railroadCount = await _context.Railroads
            .Where(r => r.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Market price rows are counted without a DeletedAt filter, unlike every other count here.
        var marketRecordCount = await _context.MarketPriceHistories
            .CountAsync(cancellationToken);

        return new ReferenceDataStats
        {
            TotalPrototypeEquipment = prototypeCount,
            TotalMasterProducts = masterCount,
            TotalCommunityProducts = communityCount,
            VerifiedCommunityProducts = verifiedCount,
            TotalConfirmations = confirmationSum,
            LastScrapedAt = lastScraped,
            LastContributionAt = lastContributed,
            TotalManufacturers = manufacturerCount,
            TotalRailroads = railroadCount,
            TotalMarketPriceRecords = marketRecordCount
        };
    }

    #endregion

    #region Manufacturer/Railroad Validation

    /// <summary>
    /// Tries an exact, case-insensitive match on name or code first and reports it as verified. If
    /// that fails, it tries a contains match in either direction and reports that as unverified.
    /// For example, input "acme trains" finds a stored name "Acme" through the fuzzy step, because
    /// "ACME TRAINS" contains "ACME". Neither query is ordered, so when several rows match, the
    /// database decides which one comes first.
    /// </summary>
    public async Task<ManufacturerReference?> ValidateManufacturerAsync(
        string manufacturerName,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(manufacturerName))
            return null;

        // Trimming and upper-casing here, with ToUpper on the stored columns in the queries, makes
        // both matches ignore case and surrounding spaces in the input.
        var normalized = manufacturerName.Trim().ToUpperInvariant();

        // Exact match first
        var exact = await _context.Manufacturers
            .Where(m => m.DeletedAt == null && 
                        (m.Name.ToUpper() == normalized || 
                         (m.Code != null && m.Code.ToUpper() == normalized)))
            .FirstOrDefaultAsync(cancellationToken);

        if (exact != null)
        {
            return new ManufacturerReference
            {
                Id = exact.Id,
                Name = exact.Name,
                Code = exact.Code,
                Country = exact.Country,
                Website = exact.Website,
                LogoUrl = exact.LogoUrl,
                IsVerified = true
            };
        }

        // Fuzzy match (contains)
        var fuzzy = await _context.Manufacturers
            .Where(m => m.DeletedAt == null && 
                        (m.Name.ToUpper().Contains(normalized) || 
                         normalized.Contains(m.Name.ToUpper())))
            .FirstOrDefaultAsync(cancellationToken);

        // Reached only after the exact query found nothing. IsVerified false tells callers the
        // name was inferred.
        if (fuzzy != null)
        {
            _logger.LogDebug("Fuzzy manufacturer match: {Input} → {Matched}", manufacturerName, fuzzy.Name);
            return new ManufacturerReference
            {
                Id = fuzzy.Id,
                Name = fuzzy.Name,
                Code = fuzzy.Code,
                Country = fuzzy.Country,
                Website = fuzzy.Website,
                LogoUrl = fuzzy.LogoUrl,
                IsVerified = false // Fuzzy match, not exact
            };
        }

        return null;
    }

    /// <summary>
    /// Needs a name or a reporting mark. The mark is tried first, and the name is tried only when
    /// the mark is blank or finds nothing. Both compare trimmed input to the upper-cased column for
    /// equality, with no partial matching.
    /// </summary>
    public async Task<RailroadReference?> ValidateRailroadAsync(
        string railroadName,
        string? reportingMark = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(railroadName) && string.IsNullOrWhiteSpace(reportingMark))
            return null;

        Railroad? railroad = null;

        // Try reporting mark first (most reliable for rolling stock)
        if (!string.IsNullOrWhiteSpace(reportingMark))
        {
            var normalizedMark = reportingMark.Trim().ToUpperInvariant();
            railroad = await _context.Railroads
                .Where(r => r.DeletedAt == null && 
                            r.ReportingMark != null && 
                            r.ReportingMark.ToUpper() == normalizedMark)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // Try name match
        if (railroad == null && !string.IsNullOrWhiteSpace(railroadName))
        {
            var normalized = railroadName.Trim().ToUpperInvariant();
            railroad = await _context.Railroads
                .Where(r => r.DeletedAt == null && r.Name.ToUpper() == normalized)
                .FirstOrDefaultAsync(cancellationToken);
        }

        if (railroad != null)
        {
            // The Railroad's Region fills Country. ShortName, StartYear and EndYear are always
            // null from this method.
            return new RailroadReference
            {
                Id = railroad.Id,
                Name = railroad.Name,
                ShortName = null,
                ReportingMark = railroad.ReportingMark,
                Country = railroad.Region,
                StartYear = null,
                EndYear = null,
                IsActive = railroad.IsActive
            };
        }

        return null;
    }

    #endregion

    #region Market Valuation

    public async Task<MarketValuationData?> GetMarketValuationAsync(
        string? upcBarcode,
        string? catalogNumber,
        string? manufacturer,
        CancellationToken cancellationToken = default)
    {
        // A UPC alone is not enough to value an item. The barcode is never used as a filter below,
        // so at least a catalog number or a manufacturer must be given.
        if (string.IsNullOrWhiteSpace(catalogNumber) && string.IsNullOrWhiteSpace(manufacturer))
            return null;

        // Market price rows have no DeletedAt filter, matching the unfiltered count in
        // GetStatsAsync.
        var query = _context.MarketPriceHistories.AsQueryable();

        if (!string.IsNullOrWhiteSpace(manufacturer))
        {
            var normalizedMfr = manufacturer.Trim().ToUpperInvariant();
            query = query.Where(m => m.Manufacturer != null && m.Manufacturer.ToUpper() == normalizedMfr);
        }

        if (!string.IsNullOrWhiteSpace(catalogNumber))
        {
            var normalizedCat = catalogNumber.Trim().ToUpperInvariant();
            // A catalog number may match either the stored SKU or the model number. A record is
            // included if either one equals it, ignoring case.
            query = query.Where(m => (m.Sku != null && m.Sku.ToUpper() == normalizedCat) ||
                                     (m.ModelNumber != null && m.ModelNumber.ToUpper() == normalizedCat));
        }

        // The newest sale of any age sets the current value. The 30-day window below affects only
        // the trend and the observation count.
        var latest = await query
            .Where(m => m.SoldAt != null)
            .OrderByDescending(m => m.SoldAt)
            .FirstOrDefaultAsync(cancellationToken);

        if (latest == null)
            return null;

        // Calculate trend: compare oldest vs newest sale within the last 30 days
        var thirtyDaysAgo = DateTime.UtcNow.AddDays(-30);
        // This reuses the same manufacturer and catalog filters as the latest-sale query, so the
        // trend and the observation count cover only this product's sales in the last 30 days.
        var prices = await query
            .Where(m => m.SoldAt != null && m.SoldAt >= thirtyDaysAgo)
            .OrderBy(m => m.SoldAt)
            .ToListAsync(cancellationToken);

        decimal? trend = null;
        // A trend needs two or more sales inside the window. With zero or one sale it stays null,
        // while the valuation is still returned from the latest sale even if that sale is older
        // than 30 days.
        if (prices.Count >= 2)
        {
            // The prices are sorted by SoldAt ascending, so the first and last items are the
            // earliest and latest sales in the window.
            var oldest = prices.First().SalePriceUsdCents;
            var newest = prices.Last().SalePriceUsdCents;
            if (oldest > 0)
            {
                // The trend is a percentage change from the earliest to the latest sale in the
                // window. For example, 2000 cents to 2500 cents gives 25; 2000 to 1500 gives -25.
                // An oldest price of zero is skipped, which leaves the trend null rather than
                // dividing by zero.
                trend = ((decimal)(newest - oldest) / oldest) * 100m;
            }
        }

        // A price record with no community catalog link reports Guid.Empty as the product id.
        // ObservationCount counts only sales within 30 days, so it can be 0 while a value is still
        // returned.
        return new MarketValuationData
        {
            ProductIdentifierId = latest.CommunityProductCatalogId ?? Guid.Empty,
            CurrentValueCents = latest.SalePriceUsdCents,
            CurrentValue = latest.SalePriceUsd,
            AsOfDate = latest.SoldAt ?? latest.FetchedAt,
            Source = latest.Source,
            Condition = latest.ConditionOriginal,
            TrendPercent30Days = trend,
            ObservationCount = prices.Count
        };
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Compares the UPC for exact equality, so case and spaces count. The master catalog is checked
    /// first, and the community catalog only when master has no live row with that UPC.
    /// </summary>
    private async Task<EquipmentReferenceResult?> FindByUpcAsync(string upc, CancellationToken cancellationToken)
    {
        // Check MasterProductCatalog (CONFIRMED market data - highest priority)
        var masterProduct = await _context.MasterProductCatalog
            .FirstOrDefaultAsync(m => m.UpcBarcode == upc && m.DeletedAt == null, cancellationToken);

        if (masterProduct != null)
        {
            return MapMasterProductToResult(masterProduct);
        }

        // Check CommunityProductCatalog (UNVERIFIED data)
        var communityProduct = await _context.CommunityProductCatalog
            .FirstOrDefaultAsync(c => c.UpcBarcode == upc && c.DeletedAt == null, cancellationToken);

        if (communityProduct != null)
        {
            return MapCommunityProductToResult(communityProduct);
        }

        return null;
    }

    /// <summary>
    /// Both inputs are trimmed and upper-cased and compared for equality with the upper-cased
    /// columns. Master is preferred. The community catalog's SKU stands in for the catalog number
    /// here, the same way MapCommunityProductToResult copies Sku into CatalogNumber.
    /// </summary>
    private async Task<EquipmentReferenceResult?> FindByCatalogNumberAsync(
        string manufacturer, 
        string catalogNumber, 
        CancellationToken cancellationToken)
    {
        var normalizedManufacturer = manufacturer.Trim().ToUpperInvariant();
        var normalizedCatalog = catalogNumber.Trim().ToUpperInvariant();

        // Check MasterProductCatalog
        var masterProduct = await _context.MasterProductCatalog
            .FirstOrDefaultAsync(m => 
                m.ManufacturerName != null &&
                m.ManufacturerName.ToUpper() == normalizedManufacturer && 
                m.CatalogNumber != null &&
                m.CatalogNumber.ToUpper() == normalizedCatalog &&
                m.DeletedAt == null, 
                cancellationToken);

        if (masterProduct != null)
        {
            return MapMasterProductToResult(masterProduct);
        }

        // Check CommunityProductCatalog
        var communityProduct = await _context.CommunityProductCatalog
            .FirstOrDefaultAsync(c => 
                c.Manufacturer.ToUpper() == normalizedManufacturer && 
                c.Sku.ToUpper() == normalizedCatalog &&
                c.DeletedAt == null, 
                cancellationToken);

        if (communityProduct != null)
        {
            return MapCommunityProductToResult(communityProduct);
        }

        return null;
    }

    /// <summary>
    /// Searches only the community catalog, with the same case-insensitive equality as the
    /// catalog-number finder.
    /// </summary>
    private async Task<EquipmentReferenceResult?> FindBySkuAsync(
        string manufacturer, 
        string sku, 
        CancellationToken cancellationToken)
    {
        var normalizedManufacturer = manufacturer.Trim().ToUpperInvariant();
        var normalizedSku = sku.Trim().ToUpperInvariant();

        var communityProduct = await _context.CommunityProductCatalog
            .FirstOrDefaultAsync(c => 
                c.Manufacturer.ToUpper() == normalizedManufacturer && 
                c.Sku.ToUpper() == normalizedSku &&
                c.DeletedAt == null, 
                cancellationToken);

        if (communityProduct != null)
        {
            return MapCommunityProductToResult(communityProduct);
        }

        return null;
    }

    /// <summary>
    /// Looks in prototype equipment first, by reporting mark and, when given, road number. It falls
    /// back to master products whose road name contains the mark. Scale narrows only the master
    /// fallback, because prototypes are not filtered by scale.
    /// </summary>
    private async Task<EquipmentReferenceResult?> FindByReportingMarkAsync(
        string reportingMark,
        string? roadNumber,
        string? scale,
        CancellationToken cancellationToken)
    {
        // The prototype query compares this upper-cased mark to the stored mark without converting
        // the column, so it matches only marks stored in upper case.
        var normalizedMark = reportingMark.Trim().ToUpperInvariant();
        // The road number is trimmed but keeps its case, so "a12" and "A12" are different numbers.
        var normalizedNumber = roadNumber?.Trim();

        // Search prototype equipment database first
        var prototypeQuery = _context.Set<PrototypeEquipment>()
            .Where(p => p.ReportingMark == normalizedMark && p.DeletedAt == null);
        
        if (!string.IsNullOrWhiteSpace(normalizedNumber))
        {
            prototypeQuery = prototypeQuery.Where(p => p.RoadNumber == normalizedNumber);
        }

        var prototype = await prototypeQuery.FirstOrDefaultAsync(cancellationToken);

        if (prototype != null)
        {
            return MapPrototypeToResult(prototype);
        }

        // Fall back to MasterProductCatalog
        var masterProduct = await _context.MasterProductCatalog
            .FirstOrDefaultAsync(m => 
                m.RoadName != null && m.RoadName.ToUpper().Contains(normalizedMark) &&
                (normalizedNumber == null || (m.RoadNumber != null && m.RoadNumber == normalizedNumber)) &&
                (scale == null || m.Scale == scale) &&
                m.DeletedAt == null, 
                cancellationToken);

        if (masterProduct != null)
        {
            return MapMasterProductToResult(masterProduct);
        }

        return null;
    }

    /// <summary>
    /// Each filter given is combined with the others by AND. Text filters are contains matches that
    /// ignore case, and FreeTextQuery may match the product name, manufacturer or road name. Take
    /// runs before scoring, in database order, so rows beyond the first maxResults are never scored
    /// even if they would score higher.
    /// </summary>
    private async Task<List<EquipmentReferenceMatch>> SearchMasterProductCatalogAsync(
        EquipmentReferenceSearch search,
        int maxResults,
        CancellationToken cancellationToken)
    {
        var query = _context.MasterProductCatalog
            .Where(m => m.DeletedAt == null);

        if (!string.IsNullOrWhiteSpace(search.Manufacturer))
        {
            // Search terms are not trimmed, unlike the lookup path, so leading or trailing spaces
            // become part of the Contains match.
            var manufacturer = search.Manufacturer.ToUpperInvariant();
            query = query.Where(m => m.ManufacturerName != null && m.ManufacturerName.ToUpper().Contains(manufacturer));
        }

        if (!string.IsNullOrWhiteSpace(search.Scale))
        {
            // Scale is compared exactly and case-sensitively, unlike the other filters, which
            // ignore case.
            query = query.Where(m => m.Scale == search.Scale);
        }

        if (!string.IsNullOrWhiteSpace(search.RoadName))
        {
            var roadName = search.RoadName.ToUpperInvariant();
            query = query.Where(m => m.RoadName != null && m.RoadName.ToUpper().Contains(roadName));
        }

        if (!string.IsNullOrWhiteSpace(search.FreeTextQuery))
        {
            var searchTerm = search.FreeTextQuery.ToUpperInvariant();
            query = query.Where(m => 
                m.ProductName.ToUpper().Contains(searchTerm) ||
                (m.ManufacturerName != null && m.ManufacturerName.ToUpper().Contains(searchTerm)) ||
                (m.RoadName != null && m.RoadName.ToUpper().Contains(searchTerm)));
        }

        var results = await query.Take(maxResults).ToListAsync(cancellationToken);
        return results.Select(m => new EquipmentReferenceMatch
        {
            Reference = MapMasterProductToResult(m),
            MatchScore = CalculateMatchScore(m, search),
            MatchReason = "MasterProductCatalog match"
        }).ToList();
    }

    /// <summary>
    /// Uses the same filter rules as the master search, against the community columns. Verified
    /// entries are labeled differently in MatchReason.
    /// </summary>
    private async Task<List<EquipmentReferenceMatch>> SearchCommunityProductCatalogAsync(
        EquipmentReferenceSearch search,
        int maxResults,
        CancellationToken cancellationToken)
    {
        var query = _context.CommunityProductCatalog
            .Where(c => c.DeletedAt == null);

        if (!string.IsNullOrWhiteSpace(search.Manufacturer))
        {
            var manufacturer = search.Manufacturer.ToUpperInvariant();
            query = query.Where(c => c.Manufacturer.ToUpper().Contains(manufacturer));
        }

        if (!string.IsNullOrWhiteSpace(search.Scale))
        {
            query = query.Where(c => c.Scale == search.Scale);
        }

        if (!string.IsNullOrWhiteSpace(search.RoadName))
        {
            var roadName = search.RoadName.ToUpperInvariant();
            query = query.Where(c => c.RoadName != null && c.RoadName.ToUpper().Contains(roadName));
        }

        if (!string.IsNullOrWhiteSpace(search.FreeTextQuery))
        {
            var searchTerm = search.FreeTextQuery.ToUpperInvariant();
            query = query.Where(c => 
                c.ProductName.ToUpper().Contains(searchTerm) ||
                c.Manufacturer.ToUpper().Contains(searchTerm) ||
                (c.RoadName != null && c.RoadName.ToUpper().Contains(searchTerm)));
        }

        var results = await query.Take(maxResults).ToListAsync(cancellationToken);
        return results.Select(c => new EquipmentReferenceMatch
        {
            Reference = MapCommunityProductToResult(c),
            MatchScore = CalculateCommunityMatchScore(c, search),
            MatchReason = c.IsVerified ? "Verified community product" : "Community product"
        }).ToList();
    }

    /// <summary>
    /// Prototypes have no manufacturer or scale, so those search fields are ignored here. A search
    /// with only those fields applies no filter, and the first maxResults live prototypes come
    /// back. RoadName is matched against the reporting mark or museum source.
    /// </summary>
    private async Task<List<EquipmentReferenceMatch>> SearchPrototypeEquipmentAsync(
        EquipmentReferenceSearch search,
        int maxResults,
        CancellationToken cancellationToken)
    {
        var query = _context.Set<PrototypeEquipment>()
            .Where(p => p.DeletedAt == null);

        if (!string.IsNullOrWhiteSpace(search.RoadName))
        {
            var roadName = search.RoadName.ToUpperInvariant();
            query = query.Where(p => 
                (p.ReportingMark != null && p.ReportingMark.ToUpper().Contains(roadName)) ||
                (p.MuseumSource != null && p.MuseumSource.ToUpper().Contains(roadName)));
        }

        if (!string.IsNullOrWhiteSpace(search.FreeTextQuery))
        {
            var searchTerm = search.FreeTextQuery.ToUpperInvariant();
            query = query.Where(p => 
                (p.ReportingMark != null && p.ReportingMark.ToUpper().Contains(searchTerm)) ||
                (p.Model != null && p.Model.ToUpper().Contains(searchTerm)) ||
                (p.Builder != null && p.Builder.ToUpper().Contains(searchTerm)) ||
                (p.MuseumSource != null && p.MuseumSource.ToUpper().Contains(searchTerm)));
        }

        var results = await query.Take(maxResults).ToListAsync(cancellationToken);
        // When MuseumSource is null, the interpolation leaves the reason as "Prototype at " with
        // nothing after it.
        return results.Select(p => new EquipmentReferenceMatch
        {
            Reference = MapPrototypeToResult(p),
            MatchScore = CalculatePrototypeMatchScore(p, search),
            MatchReason = $"Prototype at {p.MuseumSource}"
        }).ToList();
    }

    /// <summary>
    /// A master product with a positive ConfidenceScore keeps it as the confidence, so 0.85 stays
    /// 0.85. Zero or a negative score falls back to 0.70. Every master result is marked verified.
    /// </summary>
    private static EquipmentReferenceResult MapMasterProductToResult(MasterProductCatalog product)
    {
        return new EquipmentReferenceResult
        {
            Source = ReferenceSource.MasterProductCatalog,
            SourceId = product.Id,
            Confidence = product.ConfidenceScore > 0 ? product.ConfidenceScore : 0.70m,
            ProductName = product.ProductName,
            Manufacturer = product.ManufacturerName,
            CatalogNumber = product.CatalogNumber,
            UpcBarcode = product.UpcBarcode,
            Msrp = product.CurrentPrice,
            ImageUrl = product.ImageUrl,
            Scale = product.Scale,
            RoadName = product.RoadName,
            RoadNumber = product.RoadNumber,
            Era = product.Era,
            Type = product.ProductCategory,
            ConfirmationCount = product.ObservationCount,
            IsVerified = true, // Master = confirmed
            LastUpdated = product.LastUpdatedAt
        };
    }

    /// <summary>
    /// The conditional binds before the addition, so a verified product is a flat 0.90. An
    /// unverified one gets 0.70 plus 0.02 per contribution, counting at most 10. For example, 1
    /// contribution gives 0.72, 4 give 0.78, and 10 or more give 0.90. Cent amounts are divided by
    /// 100m, so 2499 becomes 24.99.
    /// </summary>
    private static EquipmentReferenceResult MapCommunityProductToResult(CommunityProductCatalog product)
    {
        return new EquipmentReferenceResult
        {
            Source = ReferenceSource.CommunityProductCatalog,
            SourceId = product.Id,
            Confidence = product.IsVerified ? 0.90m : 0.70m + Math.Min(product.ContributionCount, 10) * 0.02m,
            ProductName = product.ProductName,
            Manufacturer = product.Manufacturer,
            CatalogNumber = product.Sku,
            Sku = product.Sku,
            UpcBarcode = product.UpcBarcode,
            Msrp = product.MsrpOriginalCents.HasValue ? product.MsrpOriginalCents.Value / 100m : null,
            Scale = product.Scale,
            RoadName = product.RoadName,
            RoadNumber = product.RoadNumber,
            Era = product.Era,
            Type = product.Type,
            SubType = product.SubType,
            CurrentMarketValue = product.CurrentMarketValueCents.HasValue ? product.CurrentMarketValueCents.Value / 100m : null,
            MarketValueAsOf = product.MarketValueAsOf,
            ConfirmationCount = product.ContributionCount,
            IsVerified = product.IsVerified,
            LastUpdated = product.UpdatedAt ?? product.CreatedAt
        };
    }

    /// <summary>
    /// Every prototype gets a fixed 0.95 confidence, so it outranks any master or community result
    /// in FindReferenceAsync's confidence, though not in the order of strategies. PrototypeId
    /// repeats SourceId so EnrichFromReferenceAsync can link the item to it.
    /// </summary>
    private static EquipmentReferenceResult MapPrototypeToResult(PrototypeEquipment prototype)
    {
        return new EquipmentReferenceResult
        {
            Source = ReferenceSource.PrototypeEquipment,
            SourceId = prototype.Id,
            Confidence = 0.95m, // Prototype data is high confidence
            ReportingMark = prototype.ReportingMark,
            RoadNumber = prototype.RoadNumber,
            Model = prototype.Model,
            Builder = prototype.Builder,
            YearBuilt = prototype.YearBuilt,
            Type = prototype.EquipmentType,
            SubType = prototype.SubType,
            MuseumSource = prototype.MuseumSource,
            MuseumLocation = prototype.MuseumLocation,
            CurrentStatus = prototype.CurrentStatus,
            PrototypeId = prototype.Id,
            LastUpdated = prototype.ScrapedAt ?? prototype.UpdatedAt,
            IsVerified = true
        };
    }

    /// <summary>
    /// Parts are added in a fixed order joined by colons, so a UPC of 123 with manufacturer Acme
    /// gives "equipment_ref:upc:123:mfr:Acme". A lookup with none of these fields gives only the
    /// prefix, but such a lookup runs no strategy and returns null, so nothing is stored under it.
    /// </summary>
    private static string BuildCacheKey(EquipmentReferenceLookup lookup)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(lookup.UpcBarcode)) parts.Add($"upc:{lookup.UpcBarcode}");
        if (!string.IsNullOrWhiteSpace(lookup.Manufacturer)) parts.Add($"mfr:{lookup.Manufacturer}");
        if (!string.IsNullOrWhiteSpace(lookup.CatalogNumber)) parts.Add($"cat:{lookup.CatalogNumber}");
        if (!string.IsNullOrWhiteSpace(lookup.ReportingMark)) parts.Add($"mark:{lookup.ReportingMark}");
        if (!string.IsNullOrWhiteSpace(lookup.RoadNumber)) parts.Add($"num:{lookup.RoadNumber}");
        if (!string.IsNullOrWhiteSpace(lookup.Scale)) parts.Add($"scale:{lookup.Scale}");
        if (!string.IsNullOrWhiteSpace(lookup.Sku)) parts.Add($"sku:{lookup.Sku}");
        
        // Keys are built from the raw, untrimmed and case-sensitive lookup values, while the
        // finders compare trimmed upper-case values, so "ACME" and " acme" hit the same records
        // but use separate cache entries. Fields that are not added to the key are ignored, so
        // RoadName and Type never vary the key. Two lookups that differ only in those fields share
        // one cached result.
        return CacheKeyPrefix + string.Join(":", parts);
    }

    /// <summary>
    /// Called only with non-null results, right after a strategy hits.
    /// </summary>
    private void CacheResult(string key, EquipmentReferenceResult result)
    {
        _cache.Set(key, result, CacheDuration);
    }

    /// <summary>
    /// The result is what SearchReferencesAsync compares with MinimumConfidence and sorts on. The
    /// raw total can reach 0.5 + 0.3 + 0.2 + 0.1 = 1.1 before the cap.
    /// </summary>
    private static decimal CalculateMatchScore(MasterProductCatalog product, EquipmentReferenceSearch search)
    {
        // The score starts at 0.5, adds 0.3 times the confidence, 0.2 for an exact manufacturer
        // match and 0.1 for more than 5 observations, and is capped at 1.0. For example,
        // confidence 0.8 with an exact manufacturer gives 0.5 + 0.24 + 0.2 = 0.94.
        decimal score = 0.5m; // Base score
        
        // Bonus for high confidence product
        if (product.ConfidenceScore > 0)
            score += product.ConfidenceScore * 0.3m;
        
        // Bonus for exact manufacturer match
        if (!string.IsNullOrWhiteSpace(search.Manufacturer))
        {
            // The comparison ignores case but not spaces, so a manufacturer search with a trailing
            // space misses this bonus even when the row was found by the contains filter.
            if (product.ManufacturerName?.ToUpperInvariant() == search.Manufacturer.ToUpperInvariant())
                score += 0.2m;
        }

        // Bonus for more observations
        if (product.ObservationCount > 5)
            score += 0.1m;

        return Math.Min(score, 1.0m);
    }

    /// <summary>
    /// The manufacturer bonus here is 0.1, half the master bonus, so on otherwise equal terms
    /// master matches tend to rank above community matches.
    /// </summary>
    private static decimal CalculateCommunityMatchScore(CommunityProductCatalog product, EquipmentReferenceSearch search)
    {
        // A verified product with more than 3 contributions and an exact manufacturer reaches 0.5
        // + 0.3 + 0.1 + 0.1 = 1.0. An unverified product is at most 0.7.
        decimal score = 0.5m; // Base score
        
        // Bonus for verified product
        if (product.IsVerified)
            score += 0.3m;
        
        // Bonus for more contributions
        if (product.ContributionCount > 3)
            score += 0.1m;
        
        // Bonus for exact manufacturer match
        if (!string.IsNullOrWhiteSpace(search.Manufacturer) && 
            product.Manufacturer.ToUpperInvariant() == search.Manufacturer.ToUpperInvariant())
            score += 0.1m;

        return Math.Min(score, 1.0m);
    }

    /// <summary>
    /// The result ranges from 0.7 with neither field to 1.0 with both. For example, a museum source
    /// without a model gives 0.9.
    /// </summary>
    private static decimal CalculatePrototypeMatchScore(PrototypeEquipment prototype, EquipmentReferenceSearch search)
    {
        // The prototype score ignores the search terms. Any prototype with both a museum source
        // and a model scores 1.0, so prototypes can outrank closer catalog matches after the
        // merge.
        decimal score = 0.7m; // Prototypes are high confidence
        
        // Bonus for museum source
        if (!string.IsNullOrWhiteSpace(prototype.MuseumSource))
            score += 0.2m;
        
        // Bonus for complete metadata
        if (!string.IsNullOrWhiteSpace(prototype.Model))
            score += 0.1m;

        return Math.Min(score, 1.0m);
    }

    #endregion
}
