namespace NorraTia.Application.Interfaces;

/// <summary>
/// Walthers-specific product lookup with SKU-prefix pre-resolution.
/// Extends from <see cref="IProductLookupService"/> with the knowledge that
/// Walthers SKUs follow a manufacturer-prefix convention (e.g. 949002 for Athearn Blue Box).
/// </summary>
public interface IWalthersScraperService : IProductLookupService
{
    /// <summary>
    /// Check whether the scraper microservice is reachable and responsive.
    /// Returns health status and measured cold-start latency in milliseconds.
    /// </summary>
    Task<(bool Healthy, string Message, long LatencyMs)> CheckEndpointHealthAsync(
        CancellationToken cancellationToken = default);
}
