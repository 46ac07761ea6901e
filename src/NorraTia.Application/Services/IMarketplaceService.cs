/*
 * Declares the marketplace flow. An organization creates, updates, publishes, cancels or deletes
 * its listings. Buyers make offers, which sellers respond to or buyers withdraw. Transactions are
 * created, read, listed by role and status, cancelled, or completed. Paged calls use pageNumber
 * starting at 1 and a pageSize of 20 by default.
 */
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Marketplace;

namespace NorraTia.Application.Services;

public interface IMarketplaceService
{
    /// <summary>
    /// Every filter is optional, and type and scale are plain strings rather than enums.
    /// </summary>
    Task<PagedResultDto<ListingDto>> GetListingsAsync(string? searchTerm = null, string? type = null, string? scale = null, decimal? minPrice = null, decimal? maxPrice = null, int pageNumber = 1, int pageSize = 20, CancellationToken cancellationToken = default);

    Task<ListingDto> GetListingByIdAsync(Guid listingId, CancellationToken cancellationToken = default);

    Task<PagedResultDto<ListingDto>> GetOrganizationListingsAsync(Guid organizationId, string? status = null, int pageNumber = 1, int pageSize = 20, CancellationToken cancellationToken = default);

    Task<ListingDto> CreateListingAsync(Guid organizationId, CreateListingDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Owner-side listing calls take organizationId together with the listing id.
    /// </summary>
    Task<ListingDto> UpdateListingAsync(Guid listingId, Guid organizationId, UpdateListingDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// expiresAt is optional at publish time.
    /// </summary>
    Task<ListingDto> PublishListingAsync(Guid listingId, Guid organizationId, DateTime? expiresAt = null, CancellationToken cancellationToken = default);

    Task<ListingDto> CancelListingAsync(Guid listingId, Guid organizationId, CancellationToken cancellationToken = default);

    Task DeleteListingAsync(Guid listingId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<List<OfferDto>> GetListingOffersAsync(Guid listingId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<List<OfferDto>> GetOrganizationOffersAsync(Guid organizationId, string? status = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Offer calls take the acting party's id: buyerId to create or withdraw an offer, sellerId to
    /// respond to one.
    /// </summary>
    Task<OfferDto> CreateOfferAsync(Guid buyerId, CreateOfferDto dto, CancellationToken cancellationToken = default);

    Task<OfferDto> RespondToOfferAsync(Guid offerId, Guid sellerId, RespondToOfferDto dto, CancellationToken cancellationToken = default);

    Task<OfferDto> WithdrawOfferAsync(Guid offerId, Guid buyerId, CancellationToken cancellationToken = default);

    Task<TransactionDto> CreateTransactionAsync(Guid buyerId, CreateTransactionDto dto, CancellationToken cancellationToken = default);

    Task<TransactionDto> GetTransactionByIdAsync(Guid transactionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// role and status are optional string filters.
    /// </summary>
    Task<PagedResultDto<TransactionDto>> GetOrganizationTransactionsAsync(Guid organizationId, string? role = null, string? status = null, int pageNumber = 1, int pageSize = 20, CancellationToken cancellationToken = default);

    /// <summary>
    /// This call is keyed by the Stripe payment intent id rather than by a transaction id, and it
    /// returns nothing.
    /// </summary>
    Task CompleteTransactionAsync(string stripePaymentIntentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// reason is optional.
    /// </summary>
    Task CancelTransactionAsync(Guid transactionId, Guid organizationId, string? reason = null, CancellationToken cancellationToken = default);
}
