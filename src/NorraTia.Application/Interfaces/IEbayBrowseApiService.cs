using NorraTia.Application.DTOs.Wishlist;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// eBay Browse API service for searching CURRENT product listings and fetching live item data.
/// Supports OAuth Client Credentials flow for both sandbox and production environments.
/// </summary>
public interface IEbayBrowseApiService
{
    /// <summary>
    /// Search eBay Browse API for current product listings
    /// </summary>
    /// <param name="keywords">Search keywords</param>
    /// <param name="maxResults">Maximum results to return (default 10)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of product sources with current pricing and availability</returns>
    Task<List<ProductSourceDto>> SearchCurrentListingsAsync(
        string keywords,
        int maxResults = 10,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetch live item data from eBay Browse API by URL
    /// </summary>
    /// <param name="url">Full eBay item URL</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Product source with live pricing data or null if not found</returns>
    Task<ProductSourceDto?> GetItemByUrlAsync(
        string url,
        CancellationToken cancellationToken = default);
}
