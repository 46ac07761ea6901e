using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.ProductLookup;

/// <summary>
/// HTTP client of the Walthers scraper microservice (outside this tree) at the endpoint from
/// "ProductLookup:Walthers:ScraperUrl"; unset, the service is unavailable and finds nothing.
/// Nothing in the tree gives the microservice's routes, so this client assumes two:
/// <c>GET search?q=</c> answering a JSON array of <see cref="ProductLookupResult"/> (web/camelCase
/// names), and <c>GET health</c> answering any success status when it is up. Barcode and SKU
/// lookups are searches: a Walthers catalogue number is the maker's prefix, a dash and the maker's
/// own number (910-12345 Mainline, 920-12345 Proto), so a SKU matches with or without its prefix.
/// </summary>
public class WalthersScraperService : IWalthersScraperService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<WalthersScraperService> _logger;
    private readonly string? _endpoint;

    public WalthersScraperService(
        HttpClient httpClient,
        IConfiguration configuration,
        ILogger<WalthersScraperService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _endpoint = configuration["ProductLookup:Walthers:ScraperUrl"]?.TrimEnd('/');
    }

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(!string.IsNullOrEmpty(_endpoint));
    }

    public async Task<ProductLookupResult?> LookupByUpcAsync(string upc, CancellationToken cancellationToken = default)
    {
        var results = await SearchAsync(upc, cancellationToken);
        return results.FirstOrDefault(r => r.Upc == upc);
    }

    public async Task<ProductLookupResult?> LookupBySkuAsync(string manufacturer, string sku, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sku)) return null;

        sku = sku.Trim();
        var results = await SearchAsync(sku, cancellationToken);
        return results.FirstOrDefault(r => r.ManufacturerSku != null &&
            (r.ManufacturerSku.Equals(sku, StringComparison.OrdinalIgnoreCase) ||
             r.ManufacturerSku.EndsWith("-" + sku, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(manufacturer) ||
             (r.Manufacturer?.Contains(manufacturer.Trim(), StringComparison.OrdinalIgnoreCase) ?? false)));
    }

    public async Task<IEnumerable<ProductLookupResult>> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query) || string.IsNullOrEmpty(_endpoint))
        {
            return Enumerable.Empty<ProductLookupResult>();
        }

        try
        {
            _logger.LogInformation("🔍 Walthers search: {Query}", query);
            var results = await _httpClient.GetFromJsonAsync<List<ProductLookupResult>>(
                $"{_endpoint}/search?q={Uri.EscapeDataString(query)}", JsonSerializerOptions.Web, cancellationToken) ?? [];

            foreach (var result in results.Where(r => string.IsNullOrEmpty(r.Source)))
            {
                result.Source = ProductLookupSources.Walthers;
            }

            _logger.LogInformation("✅ Walthers found {Count} products", results.Count);
            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching Walthers for {Query}", query);
            return Enumerable.Empty<ProductLookupResult>();
        }
    }

    public async Task<(bool Healthy, string Message, long LatencyMs)> CheckEndpointHealthAsync(
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(_endpoint))
        {
            return (false, "Walthers scraper endpoint not configured (ProductLookup:Walthers:ScraperUrl)", 0);
        }

        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var response = await _httpClient.GetAsync($"{_endpoint}/health", cancellationToken);
            return (response.IsSuccessStatusCode, $"Walthers scraper answered {(int)response.StatusCode}", stopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Walthers scraper health check failed");
            return (false, ex.Message, stopwatch.ElapsedMilliseconds);
        }
    }
}
