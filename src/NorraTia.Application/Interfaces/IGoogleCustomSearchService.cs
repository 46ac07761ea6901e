/*
 * Declares product and deal searches scoped to an organization, plus an image search with no
 * organization, all returning the same results DTO.
 */
using NorraTia.Application.DTOs;

namespace NorraTia.Application.Interfaces;

public interface IGoogleCustomSearchService
{
    Task<GoogleSearchResultsDto> SearchProductsAsync(
        string query,
        Guid organizationId,
        string? siteFilter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// imageSize is "large" when the caller omits it.
    /// </summary>
    Task<GoogleSearchResultsDto> SearchImagesAsync(
        string query,
        string imageSize = "large",
        CancellationToken cancellationToken = default);

    Task<GoogleSearchResultsDto> SearchDealsAsync(
        string productName,
        Guid organizationId,
        CancellationToken cancellationToken = default);
}
