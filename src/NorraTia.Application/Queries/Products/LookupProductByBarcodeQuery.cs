using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Products;

/// <summary>
/// Query to look up product information by barcode (UPC, EAN, or catalog number)
/// </summary>
public class LookupProductByBarcodeQuery : IQuery<Result<ProductLookupResult>>
{
    /// <summary>
    /// Organization ID for multi-tenant isolation
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Barcode value (UPC, EAN, or catalog number)
    /// </summary>
    public string Barcode { get; set; } = string.Empty;

    /// <summary>
    /// Barcode format type
    /// </summary>
    public string? BarcodeFormat { get; set; }
}

/// <summary>
/// Product lookup result
/// </summary>
public class ProductLookupResult
{
    /// <summary>
    /// Product ID (if matched to existing inventory)
    /// </summary>
    public Guid? ProductId { get; set; }

    /// <summary>
    /// Product name
    /// </summary>
    public string ProductName { get; set; } = string.Empty;

    /// <summary>
    /// Manufacturer name
    /// </summary>
    public string? Manufacturer { get; set; }

    /// <summary>
    /// Catalog number
    /// </summary>
    public string? CatalogNumber { get; set; }

    /// <summary>
    /// Scale
    /// </summary>
    public string? Scale { get; set; }

    /// <summary>
    /// Road name
    /// </summary>
    public string? RoadName { get; set; }

    /// <summary>
    /// Road number
    /// </summary>
    public string? RoadNumber { get; set; }

    /// <summary>
    /// Product type (Locomotive, Car, Structure, etc.)
    /// </summary>
    public string? ProductType { get; set; }

    /// <summary>
    /// Suggested MSRP
    /// </summary>
    public decimal? MSRP { get; set; }

    /// <summary>
    /// Product image URL
    /// </summary>
    public string? ImageUrl { get; set; }

    /// <summary>
    /// Product description
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Source of lookup (Inventory, CatalogPattern, UnknownCatalog, Unknown)
    /// </summary>
    public string Source { get; set; } = "Unknown";

    /// <summary>
    /// Confidence score (0-1)
    /// </summary>
    public double Confidence { get; set; }
}

/// <summary>
/// Handler for LookupProductByBarcodeQuery
/// </summary>
public class LookupProductByBarcodeQueryHandler : IQueryHandler<LookupProductByBarcodeQuery, Result<ProductLookupResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<LookupProductByBarcodeQueryHandler> _logger;

    public LookupProductByBarcodeQueryHandler(
        IApplicationDbContext context,
        ILogger<LookupProductByBarcodeQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Lookup order: existing rolling stock, then manufacturer prefix, then any three-letter
    /// prefix. The first hit wins, so an inventory record for the code comes before a prefix guess.
    /// </summary>
    public async Task<Result<ProductLookupResult>> HandleAsync(
        LookupProductByBarcodeQuery query,
        CancellationToken cancellationToken)
    {
        try
        {
            // Normalized once, so prefix checks and the inventory comparison all see trimmed
            // uppercase text. Stored codes only match if saved in that form.
            var barcode = query.Barcode.Trim().ToUpperInvariant();

            _logger.LogInformation(
                "Looking up product by barcode: {Barcode} ({Format})",
                barcode,
                query.BarcodeFormat);

            // First, try to find in existing inventory (rolling stock)
            var inventoryMatch = await _context.RollingStocks
                .Where(r => r.DeletedAt == null)
                .Where(r => r.UpcBarcode == barcode || r.CatalogNumber == barcode)
                .Select(r => new ProductLookupResult
                {
                    ProductId = r.Id,
                    ProductName = r.Name ?? $"{r.RoadName} {r.RoadNumber}",
                    Manufacturer = r.Manufacturer,
                    CatalogNumber = r.CatalogNumber,
                    Scale = r.Scale,
                    RoadName = r.RoadName,
                    RoadNumber = r.RoadNumber,
                    ProductType = r.Type.ToString(),
                    MSRP = r.PurchasePrice,
                    Source = "Inventory",
                    Confidence = 0.95
                })
                .FirstOrDefaultAsync(cancellationToken);

            if (inventoryMatch != null)
            {
                _logger.LogInformation("Found existing inventory item for barcode {Barcode}", barcode);
                return Result<ProductLookupResult>.Success(inventoryMatch);
            }

            // Second, try to find in manufacturer catalogs
            var catalogMatch = await LookupByCatalogNumberAsync(barcode, cancellationToken);
            if (catalogMatch != null)
            {
                return Result<ProductLookupResult>.Success(catalogMatch);
            }

            // Third, parse barcode to extract manufacturer and catalog number
            var parsedResult = ParseCatalogNumber(barcode);
            if (parsedResult != null)
            {
                return Result<ProductLookupResult>.Success(parsedResult);
            }

            // No match found
            _logger.LogInformation("No product found for barcode: {Barcode}", barcode);
            // No match is still a success, with a null value. Failure is kept for exceptions.
            return Result<ProductLookupResult>.Success(null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error looking up product by barcode: {Barcode}", query.Barcode);
            // The exception message goes back in the failure text.
            return Result<ProductLookupResult>.Failure($"Lookup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Recognizes a manufacturer only from the code's leading characters, with no length or digit
    /// check. The checks run in order and the first match wins. Every hit scores 0.7, except
    /// Micro-Trains at 0.75, which also fixes the scale to N.
    /// </summary>
    private async Task<ProductLookupResult?> LookupByCatalogNumberAsync(
        string barcode,
        CancellationToken cancellationToken)
    {
        // Manufacturer catalog patterns
        // Athearn: ATH###
        // Walthers: WAL###, WH### or 910-###
        // Kato: KAT###, 176-### or 106-###
        // Atlas: ATL### or 20###
        // Broadway Limited: BLI###
        // Micro-Trains: MTL### or 993###
        // Rapido: RAP###
        // ExactRail: EXA### or EP-###
        // Bachmann: BAC###
        // ScaleTrains: SXT###
        // Tangent: TAN###

        // Check manufacturer patterns
        if (barcode.StartsWith("ATH"))
        {
            return new ProductLookupResult
            {
                CatalogNumber = barcode,
                Manufacturer = "Athearn",
                Source = "CatalogPattern",
                Confidence = 0.7
            };
        }

        if (barcode.StartsWith("WAL") || barcode.StartsWith("WH") || barcode.StartsWith("910-"))
        {
            return new ProductLookupResult
            {
                CatalogNumber = barcode,
                Manufacturer = "Walthers",
                Source = "CatalogPattern",
                Confidence = 0.7
            };
        }

        if (barcode.StartsWith("KAT") || barcode.StartsWith("176-") || barcode.StartsWith("106-"))
        {
            return new ProductLookupResult
            {
                CatalogNumber = barcode,
                Manufacturer = "Kato",
                Source = "CatalogPattern",
                Confidence = 0.7
            };
        }

        // Any code starting with "20" is credited to Atlas, numeric UPCs included. Example:
        // "201234" returns Atlas with confidence 0.7.
        if (barcode.StartsWith("ATL") || barcode.StartsWith("20"))
        {
            return new ProductLookupResult
            {
                CatalogNumber = barcode,
                Manufacturer = "Atlas",
                Source = "CatalogPattern",
                Confidence = 0.7
            };
        }

        if (barcode.StartsWith("BLI"))
        {
            return new ProductLookupResult
            {
                CatalogNumber = barcode,
                Manufacturer = "Broadway Limited",
                Source = "CatalogPattern",
                Confidence = 0.7
            };
        }

        if (barcode.StartsWith("MTL") || barcode.StartsWith("993"))
        {
            return new ProductLookupResult
            {
                CatalogNumber = barcode,
                Manufacturer = "Micro-Trains",
                Scale = "N",
                Source = "CatalogPattern",
                Confidence = 0.75
            };
        }

        if (barcode.StartsWith("RAP"))
        {
            return new ProductLookupResult
            {
                CatalogNumber = barcode,
                Manufacturer = "Rapido Trains",
                Source = "CatalogPattern",
                Confidence = 0.7
            };
        }

        if (barcode.StartsWith("EXA") || barcode.StartsWith("EP-"))
        {
            return new ProductLookupResult
            {
                CatalogNumber = barcode,
                Manufacturer = "ExactRail",
                Source = "CatalogPattern",
                Confidence = 0.7
            };
        }

        if (barcode.StartsWith("BAC"))
        {
            return new ProductLookupResult
            {
                CatalogNumber = barcode,
                Manufacturer = "Bachmann",
                Source = "CatalogPattern",
                Confidence = 0.7
            };
        }

        if (barcode.StartsWith("SXT"))
        {
            return new ProductLookupResult
            {
                CatalogNumber = barcode,
                Manufacturer = "ScaleTrains",
                Source = "CatalogPattern",
                Confidence = 0.7
            };
        }

        if (barcode.StartsWith("TAN"))
        {
            return new ProductLookupResult
            {
                CatalogNumber = barcode,
                Manufacturer = "Tangent Scale Models",
                Source = "CatalogPattern",
                Confidence = 0.7
            };
        }

        return null;
    }

    /// <summary>
    /// Last resort: a code of six or more characters whose first three are letters counts as an
    /// unknown catalog number, at 0.3. Example: "XYZ123" matches, while "XY1234" and "ABC12" do
    /// not.
    /// </summary>
    private ProductLookupResult? ParseCatalogNumber(string barcode)
    {
        // Generic parsing: barcode might be a catalog number with an unrecognized letter prefix

        if (barcode.Length >= 6)
        {
            // Return as unknown manufacturer with low confidence
            if (barcode.Substring(0, 3).All(char.IsLetter))
            {
                return new ProductLookupResult
                {
                    CatalogNumber = barcode,
                    Source = "UnknownCatalog",
                    Confidence = 0.3
                };
            }
        }

        return null;
    }
}
