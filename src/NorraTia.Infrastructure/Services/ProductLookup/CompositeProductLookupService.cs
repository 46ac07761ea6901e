/*
 * Resolves product details by UPC, SKU or free-text query, trying the local community catalog
 * first and then external lookup services in a fixed order. UPC and SKU lookups return the first
 * source that answers, and any hit from an external source is written back into the catalog, with
 * a UPC identifier row where a UPC is known, so a repeat lookup can be answered by the internal
 * queries. Search instead merges results from every source, dropping duplicates by SKU, UPC or
 * name, and caps the list. All reads and cached writes go through the one injected
 * TenantDbContext. Alibaba is consulted only by search, never by UPC or SKU lookup.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Infrastructure.Services.ProductLookup;

/// <summary>
/// Composite product lookup service that orchestrates multiple data sources.
/// 
/// Lookup Order:
/// 1. Internal CommunityProductCatalog (fastest, free)
/// 2. UPCitemdb API (free tier)
/// 3. Walthers (US retailer)
/// 4. Alibaba.com (manufacturer RRP, search only)
/// 
/// Results are cached in CommunityProductCatalog for future lookups.
/// </summary>
public class CompositeProductLookupService : IProductLookupService
{
    private readonly ILogger<CompositeProductLookupService> _logger;
    /// <summary>
    /// Used both for the internal catalog queries and for staging and saving cached rows in
    /// CacheResultAsync.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly UpcItemDbLookupService _upcItemDb;
    private readonly WalthersScraperService _walthers;
    private readonly AlibabaProductLookupService _alibaba;

    // System organization ID for community ontology
    private readonly Guid _systemOrganizationId = Guid.Parse("00000000-0000-0000-0000-000000000001");

    public CompositeProductLookupService(
        ILogger<CompositeProductLookupService> logger,
        TenantDbContext dbContext,
        UpcItemDbLookupService upcItemDb,
        WalthersScraperService walthers,
        AlibabaProductLookupService alibaba)
    {
        _logger = logger;
        _dbContext = dbContext;
        _upcItemDb = upcItemDb;
        _walthers = walthers;
        _alibaba = alibaba;
    }

    /// <inheritdoc />
    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Internal catalog is always available
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public async Task<ProductLookupResult?> LookupByUpcAsync(string upc, CancellationToken cancellationToken = default)
    {
        // Blank input returns null without contacting any source.
        if (string.IsNullOrWhiteSpace(upc)) return null;

        // Normalize UPC
        upc = upc.Replace(" ", "").Replace("-", "").Trim();

        // The UPC has already lost its spaces and hyphens here, so "0-12345-67890-5" is logged and
        // looked up as "012345678905".
        _logger.LogInformation("🔍 Product lookup by UPC: {Upc}", upc);

        // 1. Check internal catalog first (fastest)
        var internalResult = await LookupInternalByUpcAsync(upc, cancellationToken);
        // An internal hit returns at once, with no caching and no external call.
        if (internalResult != null)
        {
            _logger.LogInformation("✅ Found in internal database: {ProductName}", internalResult.ProductName);
            return internalResult;
        }

        // 2. Try UPCitemdb API (free)
        var upcResult = await _upcItemDb.LookupByUpcAsync(upc, cancellationToken);
        if (upcResult != null)
        {
            // Caching receives the scanned UPC and no SKU. CacheResultAsync logs and swallows its
            // own failures, so the result is returned even if the write fails.
            await CacheResultAsync(upcResult, upc, null, cancellationToken);
            return upcResult;
        }

        // 3. Try Walthers (US retailer)
        var walthersResults = await _walthers.SearchAsync(upc, cancellationToken);
        // Walthers is queried through its text search with the UPC as the query, and its first
        // result is used as the match.
        var walthersResult = walthersResults.FirstOrDefault();
        if (walthersResult != null)
        {
            await CacheResultAsync(walthersResult, upc, null, cancellationToken);
            return walthersResult;
        }

        // Reached only when the catalog, UPCitemdb and Walthers all miss.
        _logger.LogWarning("❌ No product found for UPC: {Upc}", upc);
        return null;
    }

    /// <inheritdoc />
    public async Task<ProductLookupResult?> LookupBySkuAsync(string? manufacturer, string sku, CancellationToken cancellationToken = default)
    {
        // Unlike the UPC, the SKU is not normalised and is matched exactly as given.
        if (string.IsNullOrWhiteSpace(sku)) return null;

        _logger.LogInformation("🔍 Product lookup by SKU: {Manufacturer} {Sku}", manufacturer, sku);

        // 1. Check internal catalog first
        var internalResult = await LookupInternalBySkuAsync(manufacturer, sku, cancellationToken);
        if (internalResult != null)
        {
            _logger.LogInformation("✅ Found in internal database: {ProductName}", internalResult.ProductName);
            return internalResult;
        }

        // 2. Try UPCitemdb (may have MSRP data)
        var upcResult = await _upcItemDb.LookupBySkuAsync(manufacturer, sku, cancellationToken);
        if (upcResult != null)
        {
            // Only the SKU is passed, so a UPC identifier row is created only if the external
            // result itself carries a UPC.
            await CacheResultAsync(upcResult, null, sku, cancellationToken);
            return upcResult;
        }

        // 3. Try Walthers
        var walthersResult = await _walthers.LookupBySkuAsync(manufacturer, sku, cancellationToken);
        if (walthersResult != null)
        {
            await CacheResultAsync(walthersResult, null, sku, cancellationToken);
            return walthersResult;
        }

        _logger.LogWarning("❌ No product found for SKU: {Manufacturer} {Sku}", manufacturer, sku);
        return null;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<ProductLookupResult>> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        // An empty or whitespace query yields an empty sequence rather than null.
        if (string.IsNullOrWhiteSpace(query))
            return Enumerable.Empty<ProductLookupResult>();

        _logger.LogInformation("🔍 Product search: {Query}", query);

        // Sources are appended in priority order (internal, Walthers, UPCitemdb, Alibaba). Each
        // later source's duplicates are dropped against what is already listed, and the final Take
        // keeps the earliest entries, so earlier sources win.
        var allResults = new List<ProductLookupResult>();

        // 1. Search internal catalog first
        var internalResults = await SearchInternalAsync(query, cancellationToken);
        allResults.AddRange(internalResults);

        // 2. Search Walthers (most comprehensive for model railroad)
        var walthersResults = await _walthers.SearchAsync(query, cancellationToken);
        // A Walthers item is skipped when an earlier result has the same non-empty
        // ManufacturerSku. Items with an empty SKU are always added.
        allResults.AddRange(walthersResults.Where(w => 
            !allResults.Any(r => r.ManufacturerSku == w.ManufacturerSku && !string.IsNullOrEmpty(w.ManufacturerSku))));

        // 3. Search UPCitemdb (general product database)
        var upcResults = await _upcItemDb.SearchAsync(query, cancellationToken);
        // UPCitemdb items are deduplicated the same way, but by non-empty UPC.
        allResults.AddRange(upcResults.Where(u => 
            !allResults.Any(r => r.Upc == u.Upc && !string.IsNullOrEmpty(u.Upc))));

        // 4. Search Alibaba for RRP data (if available)
        if (await _alibaba.IsAvailableAsync(cancellationToken))
        {
            // Alibaba results are compared by product name, ignoring case, against everything
            // gathered so far.
            var alibabaResults = await _alibaba.SearchAsync(query, cancellationToken);
            // Add Alibaba results that might have MSRP data
            allResults.AddRange(alibabaResults.Where(a => 
                !allResults.Any(r => r.ProductName.Equals(a.ProductName, StringComparison.OrdinalIgnoreCase))));
        }

        _logger.LogInformation("✅ Found {Count} products for query: {Query}",
            allResults.Count, query);

        // Internal search returns at most 10 rows, so up to 20 more places are left for external
        // results.
        return allResults.Take(30); // Limit total results
    }

    // ==================== Internal Lookup Methods ====================

    private async Task<ProductLookupResult?> LookupInternalByUpcAsync(string upc, CancellationToken cancellationToken)
    {
        // Check ProductIdentifier table first
        var identifier = await _dbContext.Set<ProductIdentifier>()
            .Include(pi => pi.CommunityProductCatalog)
            .FirstOrDefaultAsync(pi => pi.IdentifierType == "UPC" && pi.IdentifierValue == upc, cancellationToken);

        // An identifier row with its catalog entry loaded wins. Its IdentifierValue becomes the
        // result's Upc.
        if (identifier?.CommunityProductCatalog != null)
        {
            return MapCatalogToResult(identifier.CommunityProductCatalog, identifier);
        }

        // Check CommunityProductCatalog directly
        var catalogItem = await _dbContext.Set<CommunityProductCatalog>()
            .FirstOrDefaultAsync(c => c.UpcBarcode == upc, cancellationToken);

        // Fallback for catalog rows that store the UPC directly in UpcBarcode and have no
        // identifier row.
        if (catalogItem != null)
        {
            return MapCatalogToResult(catalogItem, null);
        }

        return null;
    }

    /// <summary>
    /// The SKU must match exactly. When a manufacturer is given it only has to appear within the
    /// stored name, ignoring case, so "athearn" matches "Athearn Trains". With no ordering, the
    /// first matching row the database returns is used.
    /// </summary>
    private async Task<ProductLookupResult?> LookupInternalBySkuAsync(string? manufacturer, string sku, CancellationToken cancellationToken)
    {
        var query = _dbContext.Set<CommunityProductCatalog>().AsQueryable();

        if (!string.IsNullOrWhiteSpace(manufacturer))
        {
            query = query.Where(c => c.Manufacturer.ToLower().Contains(manufacturer.ToLower()));
        }

        var catalogItem = await query.FirstOrDefaultAsync(c => c.Sku == sku, cancellationToken);

        if (catalogItem != null)
        {
            return MapCatalogToResult(catalogItem, null);
        }

        return null;
    }

    /// <summary>
    /// The query is split on spaces, and every term must appear, ignoring case, in at least one of
    /// name, manufacturer, SKU or road name. For example, "sd40 union" matches a product named
    /// "SD40-2" whose road name is "Union Pacific".
    /// </summary>
    private async Task<IEnumerable<ProductLookupResult>> SearchInternalAsync(string query, CancellationToken cancellationToken)
    {
        var results = new List<ProductLookupResult>();

        // Search by product name, manufacturer, SKU, road name
        var searchTerms = query.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Take(10) has no ordering, so which ten matches come back is up to the database.
        var catalogItems = await _dbContext.Set<CommunityProductCatalog>()
            .Where(c => searchTerms.All(term =>
                c.ProductName.ToLower().Contains(term) ||
                c.Manufacturer.ToLower().Contains(term) ||
                c.Sku.ToLower().Contains(term) ||
                (c.RoadName != null && c.RoadName.ToLower().Contains(term))))
            .Take(10)
            .ToListAsync(cancellationToken);

        foreach (var item in catalogItems)
        {
            results.Add(MapCatalogToResult(item, null));
        }

        return results;
    }

    /// <summary>
    /// Every internal result is tagged Source "Internal" with confidence 1.0 and the current UTC
    /// time. The image list holds the single stored URL, or is empty when none is stored.
    /// </summary>
    private ProductLookupResult MapCatalogToResult(CommunityProductCatalog catalog, ProductIdentifier? identifier)
    {
        return new ProductLookupResult
        {
            Upc = identifier?.IdentifierValue ?? catalog.UpcBarcode,
            ManufacturerSku = catalog.Sku,
            ProductName = catalog.ProductName,
            Manufacturer = catalog.Manufacturer,
            Description = catalog.Description,
            Scale = catalog.Scale,
            Type = catalog.Type,
            RoadName = catalog.RoadName,
            RoadNumber = catalog.RoadNumber,
            HasDcc = catalog.HasDcc,
            HasSound = catalog.HasSound,
            MsrpCents = catalog.MsrpOriginalCents,
            MsrpCurrency = catalog.MsrpCurrency,
            StreetPriceCents = catalog.CurrentMarketValueCents,
            PriceAsOf = catalog.MarketValueAsOf,
            ImageUrls = string.IsNullOrEmpty(catalog.ImageUrl) ? [] : [catalog.ImageUrl],
            ProductUrl = catalog.ManufacturerUrl,
            Source = "Internal",
            Confidence = 1.0m,
            LookupAt = DateTime.UtcNow
        };
    }

    // ==================== Caching ====================

    private async Task CacheResultAsync(ProductLookupResult result, string? upc, string? sku, CancellationToken cancellationToken)
    {
        // Any exception while matching or saving is logged as a warning and not rethrown, so a
        // failed cache write never fails the lookup that triggered it.
        try
        {
            // Skip results without enough identifying data
            if (string.IsNullOrEmpty(result.ProductName) || (string.IsNullOrEmpty(result.Manufacturer) && string.IsNullOrEmpty(result.ManufacturerSku)))
                return;

            // The match key is the exact manufacturer plus a SKU built from ManufacturerSku, else
            // Upc, else a new GUID string, the same order used when a new entry is created.
            var existing = await _dbContext.Set<CommunityProductCatalog>()
                .FirstOrDefaultAsync(c =>
                    c.Manufacturer == result.Manufacturer &&
                    c.Sku == (result.ManufacturerSku ?? result.Upc ?? Guid.NewGuid().ToString()),
                    cancellationToken);

            if (existing != null)
            {
                // Update existing with fresh data
                if (result.StreetPriceCents.HasValue)
                {
                    // Street price arrives in cents and is passed in currency units, so 4599
                    // becomes 45.99m, stamped with the current UTC time.
                    existing.UpdateMarketValue(result.StreetPriceCents.Value / 100m, DateTime.UtcNow);
                }
                // Each repeat external hit for an existing entry bumps its contribution count.
                existing.IncrementContributionCount();

                // Link the scanned UPC so later scans resolve internally
                if (!string.IsNullOrEmpty(upc))
                {
                    // Only a scanned UPC is linked here; the existing entry's other fields are
                    // left as they are.
                    _dbContext.Set<ProductIdentifier>().Add(ProductIdentifier.Create(existing.Id, "UPC", upc));
                }
            }
            else
            {
                // Create new catalog entry
                var newCatalog = CommunityProductCatalog.Create(
                    organizationId: _systemOrganizationId,
                    manufacturer: result.Manufacturer ?? "Unknown",
                    sku: result.ManufacturerSku ?? result.Upc ?? Guid.NewGuid().ToString(),
                    productName: result.ProductName,
                    scale: result.Scale ?? "Unknown");

                // The scanned UPC takes precedence over any UPC the external source reported.
                newCatalog.UpcBarcode = upc ?? result.Upc;
                newCatalog.Type = result.Type;
                newCatalog.RoadName = result.RoadName;
                newCatalog.RoadNumber = result.RoadNumber;
                newCatalog.Description = result.Description;
                newCatalog.HasDcc = result.HasDcc;
                newCatalog.HasSound = result.HasSound;
                newCatalog.DataSource = result.Source;

                if (result.MsrpCents.HasValue)
                {
                    newCatalog.MsrpOriginalCents = result.MsrpCents;
                    // MSRP currency defaults to "USD" when the source gives none. MSRP fields stay
                    // unset when no MSRP was returned.
                    newCatalog.MsrpCurrency = result.MsrpCurrency ?? "USD";
                    newCatalog.MsrpSource = result.Source;
                }

                if (result.StreetPriceCents.HasValue)
                {
                    newCatalog.CurrentMarketValueCents = result.StreetPriceCents;
                    // The source's price date is kept when given, otherwise the time of caching.
                    newCatalog.MarketValueAsOf = result.PriceAsOf ?? DateTime.UtcNow;
                    newCatalog.MarketValueSource = result.Source;
                }

                if (result.ImageUrls.Count > 0)
                {
                    // The catalog holds a single image, so only the first URL is kept.
                    newCatalog.ImageUrl = result.ImageUrls.First();
                }

                newCatalog.ManufacturerUrl = result.ProductUrl;

                _dbContext.Set<CommunityProductCatalog>().Add(newCatalog);

                // Also add ProductIdentifier for the UPC
                if (!string.IsNullOrEmpty(upc ?? result.Upc))
                {
                    // The identifier points at the new entry through newCatalog.Id and uses the
                    // same UPC precedence as UpcBarcode.
                    var identifier = ProductIdentifier.Create(
                        newCatalog.Id,
                        "UPC",
                        upc ?? result.Upc!);

                    // Image URLs are stored as a JSON array string, or null when the list is
                    // empty.
                    identifier.SetOemData(
                        productName: result.ProductName,
                        manufacturer: result.Manufacturer,
                        msrpCents: result.MsrpCents,
                        msrpCurrency: result.MsrpCurrency,
                        description: result.Description,
                        imageUrls: result.ImageUrls.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(result.ImageUrls) : null,
                        category: result.Category,
                        specifications: null);

                    // Records which source answered and its raw response alongside the identifier.
                    identifier.SetLookupInfo(result.Source, result.RawResponse);

                    _dbContext.Set<ProductIdentifier>().Add(identifier);
                }
            }

            // A single save commits the catalog change and any identifier row together.
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogDebug("Cached product lookup result: {ProductName}", result.ProductName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cache product lookup result");
        }
    }
}
