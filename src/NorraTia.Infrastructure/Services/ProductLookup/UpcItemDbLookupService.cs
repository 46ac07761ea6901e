/*
 * Looks products up in UPCitemdb by barcode, by SKU or by free text, building each request URL on
 * the configured base URL and passing it to GetItemsAsync. GetItemsAsync sends the GET and parses
 * the JSON. It turns each element of the items array into a ProductLookupResult through ParseItem,
 * which reads string fields via GetString and converts prices to whole cents. Failures never reach
 * callers: a blank input, a failed request or an unreadable answer ends in null or an empty
 * sequence.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.ProductLookup;

/// <summary>
/// UPCitemdb REST API (free tier): <c>GET lookup?upc=</c> and <c>GET search?s=</c> on the base URL
/// from "ProductLookup:UpcItemDb:BaseUrl", the public trial endpoint unless configured.
/// </summary>
public class UpcItemDbLookupService : IProductLookupService
{
    private readonly ILogger<UpcItemDbLookupService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string _baseUrl;

    public UpcItemDbLookupService(
        ILogger<UpcItemDbLookupService> logger,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        // Trimming the trailing slash makes a configured ".../trial/" and ".../trial" both join as
        // ".../trial/lookup".
        _baseUrl = (configuration["ProductLookup:UpcItemDb:BaseUrl"] ?? "https://api.upcitemdb.com/prod/trial").TrimEnd('/');
    }

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        // The free tier needs no key.
        return Task.FromResult(true);
    }

    public async Task<ProductLookupResult?> LookupByUpcAsync(string upc, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(upc)) return null;

        var results = await GetItemsAsync($"{_baseUrl}/lookup?upc={Uri.EscapeDataString(upc)}", cancellationToken);
        // When the answer lists several items, the first one is taken.
        return results.FirstOrDefault();
    }

    public async Task<ProductLookupResult?> LookupBySkuAsync(string manufacturer, string sku, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sku)) return null;

        var url = $"{_baseUrl}/search?s={Uri.EscapeDataString(sku)}&type=product";
        if (!string.IsNullOrWhiteSpace(manufacturer))
        {
            url += $"&brand={Uri.EscapeDataString(manufacturer)}";
        }

        // Search is by keyword, so only an item whose model number is the SKU counts as the product.
        var results = await GetItemsAsync(url, cancellationToken);
        // The model field must equal the trimmed SKU, ignoring case, so "ABC-1" matches a SKU of "
        // abc-1 ". If no item matches, null is returned even when the search found items.
        return results.FirstOrDefault(r => string.Equals(r.ManufacturerSku, sku.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public async Task<IEnumerable<ProductLookupResult>> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return Enumerable.Empty<ProductLookupResult>();
        }

        // Unlike the SKU search, this query also sends match_mode=0, and it returns every parsed
        // item unfiltered.
        return await GetItemsAsync($"{_baseUrl}/search?s={Uri.EscapeDataString(query)}&match_mode=0&type=product", cancellationToken);
    }

    /// <summary>
    /// Every failure (HTTP error such as 404 not found or 429 over the daily limit, bad JSON) is
    /// logged and returns an empty list.
    /// </summary>
    private async Task<List<ProductLookupResult>> GetItemsAsync(string url, CancellationToken cancellationToken)
    {
        var results = new List<ProductLookupResult>();

        try
        {
            var client = _httpClientFactory.CreateClient();
            _logger.LogInformation("🔍 UPCitemdb request: {Url}", url);

            var response = await client.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("UPCitemdb request failed: {StatusCode}", response.StatusCode);
                return results;
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            // A body that is not JSON throws here and ends in the catch, which gives an empty
            // list.
            using var doc = JsonDocument.Parse(content);
            // An answer with no items property, or whose items value is not an array, yields an
            // empty list.
            if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    var result = ParseItem(item, content);
                    if (result != null) results.Add(result);
                }
            }

            _logger.LogInformation("✅ UPCitemdb found {Count} products", results.Count);
        }
        catch (Exception ex)
        {
            // Cancellation lands here too, so a cancelled lookup returns an empty list instead of
            // throwing.
            _logger.LogError(ex, "Error calling UPCitemdb: {Url}", url);
        }

        return results;
    }

    private static ProductLookupResult? ParseItem(JsonElement item, string rawResponse)
    {
        var title = GetString(item, "title");
        // Items without a title are dropped.
        if (string.IsNullOrEmpty(title)) return null;

        // Every item from one answer carries the whole response text as RawResponse, and the brand
        // fills both Manufacturer and Brand.
        var result = new ProductLookupResult
        {
            ProductName = title,
            Upc = GetString(item, "upc"),
            Ean = GetString(item, "ean"),
            Asin = GetString(item, "asin"),
            ManufacturerSku = GetString(item, "model"),
            Manufacturer = GetString(item, "brand"),
            Brand = GetString(item, "brand"),
            Description = GetString(item, "description"),
            Category = GetString(item, "category"),
            MsrpCurrency = GetString(item, "currency"),
            Source = ProductLookupSources.UpcItemDb,
            RawResponse = rawResponse,
            LookupAt = DateTime.UtcNow
        };

        if (item.TryGetProperty("images", out var images) && images.ValueKind == JsonValueKind.Array)
        {
            result.ImageUrls.AddRange(images.EnumerateArray()
                .Where(i => i.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(i.GetString()))
                .Select(i => i.GetString()!));
        }

        if (item.TryGetProperty("lowest_recorded_price", out var lowest) && lowest.ValueKind == JsonValueKind.Number)
        {
            // Math.Round uses its default banker's rounding here: 19.99 gives 1999 cents, and
            // 0.125 gives 12.5, which rounds to 12. A price too large for an int throws
            // OverflowException, which GetItemsAsync catches, so the whole answer is lost.
            result.StreetPriceCents = (int)Math.Round(lowest.GetDecimal() * 100);
        }

        // Offers carry the merchant's list price as a string, empty when the merchant gives none.
        if (item.TryGetProperty("offers", out var offers) && offers.ValueKind == JsonValueKind.Array)
        {
            foreach (var offer in offers.EnumerateArray())
            {
                // NumberStyles.Number with the invariant culture reads "1,299.00" as 1299. A
                // missing or empty list_price makes GetString return null, TryParse fails, and
                // that offer is skipped.
                if (decimal.TryParse(GetString(offer, "list_price"), System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var listPrice) && listPrice > 0)
                {
                    // The first offer with a positive list price sets MsrpCents, and later offers
                    // are ignored.
                    result.MsrpCents = (int)Math.Round(listPrice * 100);
                    break;
                }
            }
        }

        return result;
    }

    private static string? GetString(JsonElement element, string name)
    {
        // Null comes back for a missing property, for a value that is not a string (such as a
        // number), and for an empty string.
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } s
            ? s
            : null;
    }
}
