namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for looking up product information from external catalogs
/// </summary>
public interface IProductLookupService
{
    /// <summary>
    /// Look up product by UPC/EAN barcode
    /// </summary>
    /// <param name="upc">UPC or EAN barcode</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Product information if found, null otherwise</returns>
    Task<ProductLookupResult?> LookupByUpcAsync(string upc, CancellationToken cancellationToken = default);

    /// <summary>
    /// Look up product by manufacturer SKU
    /// </summary>
    /// <param name="manufacturer">Manufacturer name (e.g., "Athearn")</param>
    /// <param name="sku">Product SKU (e.g., "ATH12345")</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Product information if found, null otherwise</returns>
    Task<ProductLookupResult?> LookupBySkuAsync(string manufacturer, string sku, CancellationToken cancellationToken = default);

    /// <summary>
    /// Search for products by name or description
    /// </summary>
    /// <param name="query">Search query</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of matching products</returns>
    Task<IEnumerable<ProductLookupResult>> SearchAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if the product lookup service is available
    /// </summary>
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
}
