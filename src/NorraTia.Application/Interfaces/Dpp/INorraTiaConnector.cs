/*
 * Declares in-platform operations for community posts, listing promotions and internal metrics.
 * Unlike the external connectors, these methods take no connectionId. Calls are scoped by
 * organizationId, listingId or a string post or promotion id, and every method ends with an
 * optional CancellationToken.
 */
using NorraTia.Application.DTOs.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

public interface INorraTiaConnector
{
    Task<string> CreateCommunityPostAsync(Guid organizationId, CommunityPostRequest request, CancellationToken ct = default);
    Task UpdateCommunityPostAsync(string postId, CommunityPostRequest request, CancellationToken ct = default);
    Task DeleteCommunityPostAsync(string postId, CancellationToken ct = default);
    Task<CommunityPostResponse> GetCommunityPostAsync(string postId, CancellationToken ct = default);
    /// <summary>
    /// Passes limit = 50 when the caller omits it.
    /// </summary>
    Task<List<CommunityPostResponse>> GetCommunityPostsAsync(Guid organizationId, int limit = 50, CancellationToken ct = default);

    Task<string> PromoteListingAsync(Guid listingId, PromotionRequest request, CancellationToken ct = default);
    Task<PromotionResponse> GetPromotionAsync(string promotionId, CancellationToken ct = default);
    Task CancelPromotionAsync(string promotionId, CancellationToken ct = default);
    Task<List<PromotionResponse>> GetActivePromotionsAsync(Guid organizationId, CancellationToken ct = default);

    Task<InternalMetricsResponse> GetMetricsAsync(Guid organizationId, InternalMetricsRequest request, CancellationToken ct = default);
    /// <summary>
    /// History takes a startDate and endDate and returns a list of snapshots, whereas
    /// GetMetricsAsync returns a single response built from a request object.
    /// </summary>
    Task<List<InternalMetricsSnapshot>> GetMetricsHistoryAsync(Guid organizationId, DateTime startDate, DateTime endDate, CancellationToken ct = default);
}
