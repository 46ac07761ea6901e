/*
 * Runs the marketplace over the tenant database. Organizations list items for sale, other
 * organizations make offers on those listings, and purchases are paid through Stripe checkout
 * sessions on the seller's connected account. Reads exclude soft-deleted rows, order results
 * newest first, and map entities to DTOs; paged reads use the same skip and take arithmetic. Most
 * writes load an entity scoped to the calling organization, call a domain method on it, save, and
 * then re-read through a Get method so the returned DTO carries names and counts. A purchase
 * starts in CreateTransactionAsync, which stores the transaction, opens the checkout and records
 * the session and payment intent. CompleteTransactionAsync later finds the transaction by that
 * payment intent, completes it and marks the listing sold.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Marketplace;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Application.Services;
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Configuration;

namespace NorraTia.Infrastructure.Services;

public class MarketplaceService : IMarketplaceService
{
    /// <summary>
    /// Single context shared by every method here; each write path ends in SaveChangesAsync on it,
    /// and CreateTransactionAsync saves twice.
    /// </summary>
    private readonly TenantDbContext _context;
    /// <summary>
    /// Used only by CreateTransactionAsync, to open the checkout session and read back its payment
    /// intent.
    /// </summary>
    private readonly IStripeService _stripeService;
    private readonly ILogger<MarketplaceService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Supplies the base URL that CreateTransactionAsync uses for the default success and cancel
    /// redirects and for the same-origin check on a caller-supplied success URL.
    /// </summary>
    private readonly IAppLinkBuilder _linkBuilder;

    public MarketplaceService(TenantDbContext context, IStripeService stripeService, ILogger<MarketplaceService> logger, IConfiguration configuration, IAppLinkBuilder linkBuilder)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
        _configuration = configuration;
        _linkBuilder = linkBuilder;
    }

    #region Listings

    /// <summary>
    /// Public browse of listings: only Active, non-deleted listings are visible, and each optional
    /// filter narrows the query only when it is supplied, so calling with no arguments returns the
    /// first 20 active listings.
    /// </summary>
    public async Task<PagedResultDto<ListingDto>> GetListingsAsync(
        string? searchTerm = null,
        string? type = null,
        string? scale = null,
        decimal? minPrice = null,
        decimal? maxPrice = null,
        int pageNumber = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        var query = _context.Set<Listing>()
            .Include(l => l.Seller)
            .Where(l => l.DeletedAt == null && l.Status == ListingStatus.Active);

        // Apply filters
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // Both sides are lowercased, so the match is a case-insensitive substring test on
            // title or description; the term "lamp" matches a title "Desk LAMP".
            var term = searchTerm.ToLower();
            query = query.Where(l => 
                l.Title.ToLower().Contains(term) || 
                l.Description.ToLower().Contains(term));
        }

        // A type that does not parse as a ListingCategory (case-insensitive) is ignored, so the
        // query runs unfiltered by type instead of failing; CreateListingAsync throws for the same
        // input.
        if (!string.IsNullOrWhiteSpace(type) && Enum.TryParse<ListingCategory>(type, true, out var listingCategory))
        {
            query = query.Where(l => l.Type == listingCategory);
        }

        if (!string.IsNullOrWhiteSpace(scale))
        {
            // Scale is compared as an exact string, unlike the search term, so case and spacing
            // must match the stored value.
            query = query.Where(l => l.Scale == scale);
        }

        // Both bounds are inclusive; with minPrice 10 and maxPrice 10 only listings priced exactly
        // 10 remain.
        if (minPrice.HasValue)
        {
            query = query.Where(l => l.Price >= minPrice.Value);
        }

        if (maxPrice.HasValue)
        {
            query = query.Where(l => l.Price <= maxPrice.Value);
        }

        // Execute query
        var totalCount = await query.CountAsync(cancellationToken);
        // The count is taken on the filtered query before paging so TotalCount covers all matches.
        // Page 3 with pageSize 20 skips 40 rows and takes at most 20; with 45 matches it returns
        // 5.
        var listings = await query
            .OrderByDescending(l => l.CreatedAt)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        // Get offer counts
        var listingIds = listings.Select(l => l.Id).ToList();
        // Offer counts are fetched in one grouped query limited to the listings on this page.
        // Listings with no offers get no dictionary entry, so GetValueOrDefault yields 0 for them.
        // Every non-deleted offer counts, whatever its status.
        var offerCounts = await _context.Set<Offer>()
            .Where(o => listingIds.Contains(o.ListingId) && o.DeletedAt == null)
            .GroupBy(o => o.ListingId)
            .Select(g => new { ListingId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ListingId, x => x.Count, cancellationToken);

        // SellerName falls back to "Unknown" when the Seller navigation is null.
        var listingDtos = listings.Select(l => new ListingDto
        {
            Id = l.Id,
            PublicId = l.PublicId,
            OrganizationId = l.OrganizationId,
            SellerName = l.Seller?.Name ?? "Unknown",
            ItemId = l.ItemId,
            Type = l.Type.ToString(),
            Title = l.Title,
            Description = l.Description,
            Price = l.Price,
            Currency = l.Currency,
            IsNegotiable = l.IsNegotiable,
            Status = l.Status.ToString(),
            ExpiresAt = l.ExpiresAt,
            Condition = l.Condition,
            Manufacturer = l.Manufacturer,
            Scale = l.Scale,
            Tags = l.Tags,
            PhotoIds = l.PhotoIds,
            OfferCount = offerCounts.GetValueOrDefault(l.Id),
            CreatedAt = l.CreatedAt,
            UpdatedAt = l.UpdatedAt
        }).ToList();

        // TotalPages rounds up: 45 matches at pageSize 20 give 45 / 20.0 = 2.25, so 3 pages; 0
        // matches give 0 pages.
        return new PagedResultDto<ListingDto>
        {
            Items = listingDtos,
            TotalCount = totalCount,
            PageNumber = pageNumber,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling(totalCount / (double)pageSize)
        };
    }

    /// <summary>
    /// Returns any non-deleted listing by Id whatever its status or owner, and returns null instead
    /// of throwing when none matches. The create and update methods below call it to build their
    /// return value.
    /// </summary>
    public async Task<ListingDto?> GetListingByIdAsync(Guid listingId, CancellationToken cancellationToken = default)
    {
        var listing = await _context.Set<Listing>()
            .Include(l => l.Seller)
            .FirstOrDefaultAsync(l => l.Id == listingId && l.DeletedAt == null, cancellationToken);

        if (listing == null) return null;

        // Counts all non-deleted offers on the listing, matching the per-page count used by the
        // list methods.
        var offerCount = await _context.Set<Offer>()
            .CountAsync(o => o.ListingId == listingId && o.DeletedAt == null, cancellationToken);

        return new ListingDto
        {
            Id = listing.Id,
            PublicId = listing.PublicId,
            OrganizationId = listing.OrganizationId,
            SellerName = listing.Seller?.Name ?? "Unknown",
            ItemId = listing.ItemId,
            Type = listing.Type.ToString(),
            Title = listing.Title,
            Description = listing.Description,
            Price = listing.Price,
            Currency = listing.Currency,
            IsNegotiable = listing.IsNegotiable,
            Status = listing.Status.ToString(),
            ExpiresAt = listing.ExpiresAt,
            Condition = listing.Condition,
            Manufacturer = listing.Manufacturer,
            Scale = listing.Scale,
            Tags = listing.Tags,
            PhotoIds = listing.PhotoIds,
            OfferCount = offerCount,
            CreatedAt = listing.CreatedAt,
            UpdatedAt = listing.UpdatedAt
        };
    }

    /// <summary>
    /// Listings owned by one organization, including every status unless a parseable status is
    /// given; an unparseable status is ignored and all statuses are returned.
    /// </summary>
    public async Task<PagedResultDto<ListingDto>> GetOrganizationListingsAsync(
        Guid organizationId,
        string? status = null,
        int pageNumber = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        var query = _context.Set<Listing>()
            .Include(l => l.Seller)
            .Where(l => l.OrganizationId == organizationId && l.DeletedAt == null);

        if (!string.IsNullOrWhiteSpace(status) && Enum.TryParse<ListingStatus>(status, true, out var listingStatus))
        {
            query = query.Where(l => l.Status == listingStatus);
        }

        var totalCount = await query.CountAsync(cancellationToken);
        // Same paging arithmetic as GetListingsAsync, applied after the total count is taken.
        var listings = await query
            .OrderByDescending(l => l.CreatedAt)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        var listingIds = listings.Select(l => l.Id).ToList();
        // Listings on this page without offers fall back to 0 through GetValueOrDefault below.
        var offerCounts = await _context.Set<Offer>()
            .Where(o => listingIds.Contains(o.ListingId) && o.DeletedAt == null)
            .GroupBy(o => o.ListingId)
            .Select(g => new { ListingId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ListingId, x => x.Count, cancellationToken);

        var listingDtos = listings.Select(l => new ListingDto
        {
            Id = l.Id,
            PublicId = l.PublicId,
            OrganizationId = l.OrganizationId,
            SellerName = l.Seller?.Name ?? "Unknown",
            ItemId = l.ItemId,
            Type = l.Type.ToString(),
            Title = l.Title,
            Description = l.Description,
            Price = l.Price,
            Currency = l.Currency,
            IsNegotiable = l.IsNegotiable,
            Status = l.Status.ToString(),
            ExpiresAt = l.ExpiresAt,
            Condition = l.Condition,
            Manufacturer = l.Manufacturer,
            Scale = l.Scale,
            Tags = l.Tags,
            PhotoIds = l.PhotoIds,
            OfferCount = offerCounts.GetValueOrDefault(l.Id),
            CreatedAt = l.CreatedAt,
            UpdatedAt = l.UpdatedAt
        }).ToList();

        return new PagedResultDto<ListingDto>
        {
            Items = listingDtos,
            TotalCount = totalCount,
            PageNumber = pageNumber,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling(totalCount / (double)pageSize)
        };
    }

    /// <summary>
    /// Builds a new listing for the organization, stores it, and returns it re-read so the DTO
    /// includes the seller name and an offer count.
    /// </summary>
    public async Task<ListingDto> CreateListingAsync(Guid organizationId, CreateListingDto dto, CancellationToken cancellationToken = default)
    {
        // The type string must name a ListingCategory, case-insensitively, or an ArgumentException
        // is thrown before anything is created.
        if (!Enum.TryParse<ListingCategory>(dto.Type, true, out var category))
        {
            throw new ArgumentException($"Invalid listing type: {dto.Type}");
        }

        var listing = Listing.Create(
            organizationId,
            category,
            dto.Title,
            dto.Description,
            dto.Price,
            dto.Currency,
            dto.IsNegotiable,
            dto.ItemId);

        // Listing.Create takes no condition, manufacturer or scale, so UpdateDetails sets those
        // here; it also passes title, description, price and negotiability again with the same
        // values.
        listing.UpdateDetails(
            dto.Title,
            dto.Description,
            dto.Price,
            dto.IsNegotiable,
            dto.Condition,
            dto.Manufacturer,
            dto.Scale);

        // Tags and photos are added only when the DTO lists any.
        if (dto.Tags.Any())
        {
            listing.AddTags(dto.Tags.ToArray());
        }

        if (dto.PhotoIds.Any())
        {
            listing.AddPhotos(dto.PhotoIds.ToArray());
        }

        _context.Set<Listing>().Add(listing);
        // One save inserts the listing together with its tags and photos.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Created listing {ListingId} for organization {OrganizationId}", listing.Id, organizationId);

        // The re-read cannot return null here, since the listing was just saved without a
        // DeletedAt, which is why the null-forgiving operator is used.
        return (await GetListingByIdAsync(listing.Id, cancellationToken))!;
    }

    /// <summary>
    /// The lookup includes the organization, so a listing owned by another organization raises the
    /// same KeyNotFoundException as a missing one.
    /// </summary>
    public async Task<ListingDto> UpdateListingAsync(Guid listingId, Guid organizationId, UpdateListingDto dto, CancellationToken cancellationToken = default)
    {
        var listing = await _context.Set<Listing>()
            .FirstOrDefaultAsync(l => l.Id == listingId && l.OrganizationId == organizationId && l.DeletedAt == null, cancellationToken);

        if (listing == null)
        {
            throw new KeyNotFoundException($"Listing {listingId} not found");
        }

        // Replaces the editable details with the DTO's values; fields left empty in the DTO are
        // passed on as they are, not skipped.
        listing.UpdateDetails(
            dto.Title,
            dto.Description,
            dto.Price,
            dto.IsNegotiable,
            dto.Condition,
            dto.Manufacturer,
            dto.Scale);

        // Replace tags
        listing.RemoveTags(listing.Tags.ToArray());
        // Runs after every current tag has been removed, so the stored tags end up taken from the
        // DTO alone, and an empty DTO list leaves the listing with none. Photos below follow the
        // same pattern.
        if (dto.Tags.Any())
        {
            listing.AddTags(dto.Tags.ToArray());
        }

        // Replace photos
        listing.RemovePhotos(listing.PhotoIds.ToArray());
        if (dto.PhotoIds.Any())
        {
            listing.AddPhotos(dto.PhotoIds.ToArray());
        }

        // Detail, tag and photo changes are written in one save.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Updated listing {ListingId}", listingId);

        return (await GetListingByIdAsync(listing.Id, cancellationToken))!;
    }

    /// <summary>
    /// Moves an owned listing into publication through Listing.Publish, passing the optional expiry
    /// through unchanged; any state rules live in that method.
    /// </summary>
    public async Task<ListingDto> PublishListingAsync(Guid listingId, Guid organizationId, DateTime? expiresAt = null, CancellationToken cancellationToken = default)
    {
        var listing = await _context.Set<Listing>()
            .FirstOrDefaultAsync(l => l.Id == listingId && l.OrganizationId == organizationId && l.DeletedAt == null, cancellationToken);

        if (listing == null)
        {
            throw new KeyNotFoundException($"Listing {listingId} not found");
        }

        // After this save the listing is Active only if Publish sets that status; GetListingsAsync
        // and the offer and transaction methods show or accept only Active listings.
        listing.Publish(expiresAt);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Published listing {ListingId}", listingId);

        return (await GetListingByIdAsync(listing.Id, cancellationToken))!;
    }

    /// <summary>
    /// Same owner-scoped lookup as PublishListingAsync; Listing.Cancel decides what the cancelled
    /// state means.
    /// </summary>
    public async Task<ListingDto> CancelListingAsync(Guid listingId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        var listing = await _context.Set<Listing>()
            .FirstOrDefaultAsync(l => l.Id == listingId && l.OrganizationId == organizationId && l.DeletedAt == null, cancellationToken);

        if (listing == null)
        {
            throw new KeyNotFoundException($"Listing {listingId} not found");
        }

        listing.Cancel();
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Cancelled listing {ListingId}", listingId);

        return (await GetListingByIdAsync(listing.Id, cancellationToken))!;
    }

    /// <summary>
    /// Soft delete: the row stays in the table, and the Id and organization checks mirror the other
    /// owner-scoped methods.
    /// </summary>
    public async Task DeleteListingAsync(Guid listingId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        var listing = await _context.Set<Listing>()
            .FirstOrDefaultAsync(l => l.Id == listingId && l.OrganizationId == organizationId && l.DeletedAt == null, cancellationToken);

        if (listing == null)
        {
            throw new KeyNotFoundException($"Listing {listingId} not found");
        }

        // The timestamp is UTC; every listing query in this class filters on DeletedAt == null, so
        // the listing disappears from all of them, while its offers and transactions are left
        // untouched.
        listing.DeletedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Deleted listing {ListingId}", listingId);
    }

    #endregion

    #region Offers

    /// <summary>
    /// Seller-side view of the offers on one listing. The listing must belong to the organization,
    /// otherwise KeyNotFoundException is thrown before any offer is read.
    /// </summary>
    public async Task<List<OfferDto>> GetListingOffersAsync(Guid listingId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        var listing = await _context.Set<Listing>()
            .FirstOrDefaultAsync(l => l.Id == listingId && l.OrganizationId == organizationId && l.DeletedAt == null, cancellationToken);

        if (listing == null)
        {
            throw new KeyNotFoundException($"Listing {listingId} not found");
        }

        // All non-deleted offers are returned, whatever their status, newest first, with listing
        // and buyer loaded for the title and name fields.
        var offers = await _context.Set<Offer>()
            .Include(o => o.Listing)
            .Include(o => o.Buyer)
            .Where(o => o.ListingId == listingId && o.DeletedAt == null)
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync(cancellationToken);

        return offers.Select(o => new OfferDto
        {
            Id = o.Id,
            PublicId = o.PublicId,
            ListingId = o.ListingId,
            ListingTitle = o.Listing?.Title ?? "",
            BuyerId = o.BuyerId,
            BuyerName = o.Buyer?.Name ?? "Unknown",
            Amount = o.Amount,
            Message = o.Message,
            Status = o.Status.ToString(),
            RespondedAt = o.RespondedAt,
            SellerResponse = o.SellerResponse,
            CounterAmount = o.CounterAmount,
            CreatedAt = o.CreatedAt,
            UpdatedAt = o.UpdatedAt
        }).ToList();
    }

    /// <summary>
    /// Returns offers where the organization is the buyer, not offers on its own listings; an
    /// unparseable status is ignored and the result is not paged.
    /// </summary>
    public async Task<List<OfferDto>> GetOrganizationOffersAsync(Guid organizationId, string? status = null, CancellationToken cancellationToken = default)
    {
        var query = _context.Set<Offer>()
            .Include(o => o.Listing)
            .Include(o => o.Buyer)
            .Where(o => o.BuyerId == organizationId && o.DeletedAt == null);

        if (!string.IsNullOrWhiteSpace(status) && Enum.TryParse<OfferStatus>(status, true, out var offerStatus))
        {
            query = query.Where(o => o.Status == offerStatus);
        }

        var offers = await query
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync(cancellationToken);

        return offers.Select(o => new OfferDto
        {
            Id = o.Id,
            PublicId = o.PublicId,
            ListingId = o.ListingId,
            ListingTitle = o.Listing?.Title ?? "",
            BuyerId = o.BuyerId,
            BuyerName = o.Buyer?.Name ?? "Unknown",
            Amount = o.Amount,
            Message = o.Message,
            Status = o.Status.ToString(),
            RespondedAt = o.RespondedAt,
            SellerResponse = o.SellerResponse,
            CounterAmount = o.CounterAmount,
            CreatedAt = o.CreatedAt,
            UpdatedAt = o.UpdatedAt
        }).ToList();
    }

    /// <summary>
    /// The buyer may only offer on a listing that exists, is not deleted and is Active.
    /// </summary>
    public async Task<OfferDto> CreateOfferAsync(Guid buyerId, CreateOfferDto dto, CancellationToken cancellationToken = default)
    {
        var listing = await _context.Set<Listing>()
            .FirstOrDefaultAsync(l => l.Id == dto.ListingId && l.DeletedAt == null && l.Status == ListingStatus.Active, cancellationToken);

        if (listing == null)
        {
            throw new KeyNotFoundException($"Active listing {dto.ListingId} not found");
        }

        // Rejects offers where the buyer organization owns the listing.
        if (listing.OrganizationId == buyerId)
        {
            throw new InvalidOperationException("Cannot make offer on own listing");
        }

        // The offer is stored with the DTO's amount and message; whether amount limits apply is
        // left to Offer.Create.
        var offer = Offer.Create(dto.ListingId, buyerId, dto.Amount, dto.Message);
        _context.Set<Offer>().Add(offer);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Created offer {OfferId} on listing {ListingId} by buyer {BuyerId}", 
            offer.Id, dto.ListingId, buyerId);

        // Re-read after saving so the Listing and Buyer navigations are loaded for the title and
        // name; FirstAsync is used because the row was just inserted.
        var createdOffer = await _context.Set<Offer>()
            .Include(o => o.Listing)
            .Include(o => o.Buyer)
            .FirstAsync(o => o.Id == offer.Id, cancellationToken);

        // Only the fields of a fresh offer are set here; response fields keep their DTO defaults.
        return new OfferDto
        {
            Id = createdOffer.Id,
            PublicId = createdOffer.PublicId,
            ListingId = createdOffer.ListingId,
            ListingTitle = createdOffer.Listing?.Title ?? "",
            BuyerId = createdOffer.BuyerId,
            BuyerName = createdOffer.Buyer?.Name ?? "Unknown",
            Amount = createdOffer.Amount,
            Message = createdOffer.Message,
            Status = createdOffer.Status.ToString(),
            CreatedAt = createdOffer.CreatedAt
        };
    }

    /// <summary>
    /// Seller response to an offer: the caller must own the offer's listing, and the action decides
    /// which domain method runs.
    /// </summary>
    public async Task<OfferDto> RespondToOfferAsync(Guid offerId, Guid sellerId, RespondToOfferDto dto, CancellationToken cancellationToken = default)
    {
        var offer = await _context.Set<Offer>()
            .Include(o => o.Listing)
            .Include(o => o.Buyer)
            .FirstOrDefaultAsync(o => o.Id == offerId && o.DeletedAt == null, cancellationToken);

        if (offer == null)
        {
            throw new KeyNotFoundException($"Offer {offerId} not found");
        }

        // If the Listing navigation is null, the comparison is also unequal, so the call is
        // refused with UnauthorizedAccessException rather than allowed.
        if (offer.Listing?.OrganizationId != sellerId)
        {
            throw new UnauthorizedAccessException("Only the listing owner can respond to offers");
        }

        // Actions are matched after lowercasing, so "Accept", "accept" and "ACCEPT" all accept;
        // Response is passed to each branch and may be null.
        switch (dto.Action.ToLower())
        {
            case "accept":
                offer.Accept(dto.Response);
                break;
            case "decline":
                offer.Decline(dto.Response);
                break;
            // A counter needs CounterAmount; without it an ArgumentException is thrown and the
            // offer stays unchanged because nothing has been saved yet.
            case "counter":
                if (!dto.CounterAmount.HasValue)
                    throw new ArgumentException("Counter amount is required for counter offer");
                offer.Counter(dto.CounterAmount.Value, dto.Response);
                break;
            // Any other action also throws before the save, so the offer keeps its previous state.
            default:
                throw new ArgumentException($"Invalid action: {dto.Action}");
        }

        // Saved only after a branch succeeds; the DTO below is built from the tracked entity, so
        // it shows the new status without a re-read.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Responded to offer {OfferId} with action {Action}", offerId, dto.Action);

        return new OfferDto
        {
            Id = offer.Id,
            PublicId = offer.PublicId,
            ListingId = offer.ListingId,
            ListingTitle = offer.Listing?.Title ?? "",
            BuyerId = offer.BuyerId,
            BuyerName = offer.Buyer?.Name ?? "Unknown",
            Amount = offer.Amount,
            Message = offer.Message,
            Status = offer.Status.ToString(),
            RespondedAt = offer.RespondedAt,
            SellerResponse = offer.SellerResponse,
            CounterAmount = offer.CounterAmount,
            CreatedAt = offer.CreatedAt,
            UpdatedAt = offer.UpdatedAt
        };
    }

    /// <summary>
    /// Only the buyer who made the offer can withdraw it: the lookup includes BuyerId, so any other
    /// caller gets KeyNotFoundException.
    /// </summary>
    public async Task<OfferDto> WithdrawOfferAsync(Guid offerId, Guid buyerId, CancellationToken cancellationToken = default)
    {
        var offer = await _context.Set<Offer>()
            .Include(o => o.Listing)
            .Include(o => o.Buyer)
            .FirstOrDefaultAsync(o => o.Id == offerId && o.BuyerId == buyerId && o.DeletedAt == null, cancellationToken);

        if (offer == null)
        {
            throw new KeyNotFoundException($"Offer {offerId} not found");
        }

        // Offer.Withdraw sets the new state; the returned DTO reflects it directly from the
        // tracked entity.
        offer.Withdraw();
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Withdrew offer {OfferId}", offerId);

        return new OfferDto
        {
            Id = offer.Id,
            PublicId = offer.PublicId,
            ListingId = offer.ListingId,
            ListingTitle = offer.Listing?.Title ?? "",
            BuyerId = offer.BuyerId,
            BuyerName = offer.Buyer?.Name ?? "Unknown",
            Amount = offer.Amount,
            Message = offer.Message,
            Status = offer.Status.ToString(),
            RespondedAt = offer.RespondedAt,
            SellerResponse = offer.SellerResponse,
            CounterAmount = offer.CounterAmount,
            CreatedAt = offer.CreatedAt,
            UpdatedAt = offer.UpdatedAt
        };
    }

    #endregion

    #region Transactions

    /// <summary>
    /// Starts a purchase of an Active listing at the listing's own Price and Currency; the amount
    /// does not come from the DTO or from any offer. The platform fee is 10% of the price: 250.00
    /// gives 25.0000, sent in metadata as "25.00", and 19.99 gives 1.9990, sent as "2.00", while
    /// the checkout call receives the unrounded fee.
    /// </summary>
    public async Task<TransactionDto> CreateTransactionAsync(Guid buyerId, CreateTransactionDto dto, CancellationToken cancellationToken = default)
    {
        var listing = await _context.Set<Listing>()
            .FirstOrDefaultAsync(l => l.Id == dto.ListingId && l.DeletedAt == null && l.Status == ListingStatus.Active, cancellationToken);

        if (listing == null)
        {
            throw new KeyNotFoundException($"Active listing {dto.ListingId} not found");
        }

        // Rejects purchases where the buyer organization owns the listing.
        if (listing.OrganizationId == buyerId)
        {
            throw new InvalidOperationException("Cannot purchase own listing");
        }

        // Seller is the listing's organization, so both parties are fixed here from stored data.
        var transaction = Transaction.Create(
            dto.ListingId,
            buyerId,
            listing.OrganizationId,
            listing.Price,
            listing.Currency);

        _context.Set<Transaction>().Add(transaction);
        // The transaction is stored before Stripe is contacted, and its Id goes into the metadata
        // and the default success URL. If a later check or Stripe call throws, this stored row
        // remains without Stripe details.
        await _context.SaveChangesAsync(cancellationToken);

        // Seller's Stripe Connect account receives the payment
        var sellerAccount = await _context.Set<StripeConnectedAccount>()
            .FirstOrDefaultAsync(a => a.OrganizationId == listing.OrganizationId && a.DeletedAt == null, cancellationToken);

        // The seller must have a non-deleted connected account; without one the purchase fails
        // with a message that points the seller to onboarding.
        if (sellerAccount == null)
        {
            _logger.LogError("No Stripe connected account found for seller organization {OrganizationId}", listing.OrganizationId);
            throw new InvalidOperationException("Seller has not configured payment account. Please complete Stripe onboarding.");
        }

        // CanAcceptPayments decides readiness; the log records ChargesEnabled next to the account
        // id when it returns false.
        if (!sellerAccount.CanAcceptPayments())
        {
            _logger.LogError("Stripe connected account {AccountId} cannot accept payments: ChargesEnabled={ChargesEnabled}", 
                sellerAccount.StripeAccountId, sellerAccount.ChargesEnabled);
            throw new InvalidOperationException("Seller payment account is not ready to accept payments. Please complete Stripe verification.");
        }

        // Platform fee: 10% of the listing price
        var platformFee = listing.Price * 0.10m;

        // Metadata for the Stripe webhook
        var metadata = new Dictionary<string, string>
        {
            { "TransactionId", transaction.Id.ToString() },
            { "ListingId", listing.Id.ToString() },
            { "ListingTitle", listing.Title },
            { "BuyerId", buyerId.ToString() },
            { "SellerId", listing.OrganizationId.ToString() },
            { "Amount", listing.Price.ToString("F2") },
            { "PlatformFee", platformFee.ToString("F2") }
        };

        // Success and cancel URLs
        var baseUrl = $"{_linkBuilder.GetBaseUrl()}";
        // The caller's success URL is used only when it has the same scheme, host and port as the
        // app's base URL; any other value, including null or a relative path, falls back to the
        // transaction's own success page. The cancel URL always returns to the listing.
        var successUrl = IsSameOrigin(dto.SuccessUrl, baseUrl)
            ? dto.SuccessUrl!
            : $"{_linkBuilder.GetBaseUrl()}/marketplace/transaction/{transaction.Id}/success";
        var cancelUrl = $"{_linkBuilder.GetBaseUrl()}/marketplace/listing/{listing.Id}";

        // Create Stripe Marketplace Checkout Session
        var sessionId = await _stripeService.CreateMarketplaceCheckoutSessionAsync(
            sellerAccount.StripeAccountId,
            amount: listing.Price,
            platformFee: platformFee,
            currency: listing.Currency,
            successUrl: successUrl,
            cancelUrl: cancelUrl,
            metadata: metadata,
            cancellationToken: cancellationToken);

        // Get PaymentIntentId from session
        var paymentIntentId = await _stripeService.GetPaymentIntentFromSessionAsync(sessionId, cancellationToken);

        // Persist the Stripe details
        var checkoutUrl = $"https://checkout.stripe.com/c/pay/{sessionId}";
        // Records the payment intent id that CompleteTransactionAsync later uses to find this
        // transaction, the session id and the checkout URL built from it, then moves the
        // transaction to processing before the second save.
        transaction.SetStripeDetails(paymentIntentId, sessionId, checkoutUrl);
        transaction.MarkAsProcessing();

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Created marketplace transaction {TransactionId} with Stripe session {SessionId}, PaymentIntent {PaymentIntentId}, Platform fee: ${Fee}", 
            transaction.Id, sessionId, paymentIntentId, platformFee);

        _logger.LogInformation("Created transaction {TransactionId} for listing {ListingId}", transaction.Id, dto.ListingId);

        // Re-read so the DTO carries listing title, buyer and seller names and the checkout URL.
        return (await GetTransactionByIdAsync(transaction.Id, cancellationToken))!;
    }

    /// <summary>
    /// Returns true only when both strings parse as absolute URIs and their scheme and server parts
    /// match, ignoring case.
    /// </summary>
    private static bool IsSameOrigin(string? url, string baseUrl)
    {
        // Null, empty and whitespace URLs are rejected before parsing.
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target) ||
            !Uri.TryCreate(baseUrl, UriKind.Absolute, out var origin))
        {
            return false;
        }
        // SchemeAndServer covers scheme, host and port, so the same host on another port or over
        // another scheme does not match; path and query are not compared.
        return Uri.Compare(target, origin, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Returns null for a missing or soft-deleted transaction. Any organization's transaction can
    /// be read by Id, since no party filter is applied.
    /// </summary>
    public async Task<TransactionDto?> GetTransactionByIdAsync(Guid transactionId, CancellationToken cancellationToken = default)
    {
        var transaction = await _context.Set<Transaction>()
            .Include(t => t.Listing)
            .Include(t => t.Buyer)
            .Include(t => t.Seller)
            .FirstOrDefaultAsync(t => t.Id == transactionId && t.DeletedAt == null, cancellationToken);

        if (transaction == null) return null;

        return new TransactionDto
        {
            Id = transaction.Id,
            PublicId = transaction.PublicId,
            ListingId = transaction.ListingId,
            ListingTitle = transaction.Listing?.Title ?? "",
            BuyerId = transaction.BuyerId,
            BuyerName = transaction.Buyer?.Name ?? "Unknown",
            SellerId = transaction.SellerId,
            SellerName = transaction.Seller?.Name ?? "Unknown",
            Amount = transaction.Amount,
            Currency = transaction.Currency,
            Status = transaction.Status.ToString(),
            StripeCheckoutUrl = transaction.StripeCheckoutUrl,
            CompletedAt = transaction.CompletedAt,
            CreatedAt = transaction.CreatedAt
        };
    }

    /// <summary>
    /// Lists an organization's transactions by role: "buyer" or "seller", ignoring case, limits the
    /// side; any other value, including null, returns both sides.
    /// </summary>
    public async Task<PagedResultDto<TransactionDto>> GetOrganizationTransactionsAsync(
        Guid organizationId,
        string? role = null,
        string? status = null,
        int pageNumber = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        var query = _context.Set<Transaction>()
            .Include(t => t.Listing)
            .Include(t => t.Buyer)
            .Include(t => t.Seller)
            .Where(t => t.DeletedAt == null);

        if (string.Equals(role, "buyer", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(t => t.BuyerId == organizationId);
        }
        else if (string.Equals(role, "seller", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(t => t.SellerId == organizationId);
        }
        else
        {
            query = query.Where(t => t.BuyerId == organizationId || t.SellerId == organizationId);
        }

        // An unparseable status is ignored, as in the other list methods.
        if (!string.IsNullOrWhiteSpace(status) && Enum.TryParse<TransactionStatus>(status, true, out var txStatus))
        {
            query = query.Where(t => t.Status == txStatus);
        }

        // Counted before paging so TotalCount and TotalPages describe every match, not only this
        // page.
        var totalCount = await query.CountAsync(cancellationToken);
        var transactions = await query
            .OrderByDescending(t => t.CreatedAt)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        var transactionDtos = transactions.Select(t => new TransactionDto
        {
            Id = t.Id,
            PublicId = t.PublicId,
            ListingId = t.ListingId,
            ListingTitle = t.Listing?.Title ?? "",
            BuyerId = t.BuyerId,
            BuyerName = t.Buyer?.Name ?? "Unknown",
            SellerId = t.SellerId,
            SellerName = t.Seller?.Name ?? "Unknown",
            Amount = t.Amount,
            Currency = t.Currency,
            Status = t.Status.ToString(),
            StripeCheckoutUrl = t.StripeCheckoutUrl,
            CompletedAt = t.CompletedAt,
            CreatedAt = t.CreatedAt
        }).ToList();

        return new PagedResultDto<TransactionDto>
        {
            Items = transactionDtos,
            TotalCount = totalCount,
            PageNumber = pageNumber,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling(totalCount / (double)pageSize)
        };
    }

    /// <summary>
    /// Finds the transaction by the payment intent id stored in CreateTransactionAsync. An unknown
    /// id is logged as a warning and the method returns normally, so callers see no error.
    /// </summary>
    public async Task CompleteTransactionAsync(string stripePaymentIntentId, CancellationToken cancellationToken = default)
    {
        var transaction = await _context.Set<Transaction>()
            .Include(t => t.Listing)
            .FirstOrDefaultAsync(t => t.StripePaymentIntentId == stripePaymentIntentId && t.DeletedAt == null, cancellationToken);

        if (transaction == null)
        {
            _logger.LogWarning("Transaction not found for Stripe payment intent {PaymentIntentId}", stripePaymentIntentId);
            return;
        }

        // Transaction.Complete changes the status; the listing is then marked sold when its
        // navigation was loaded by the Include above.
        transaction.Complete();
        
        if (transaction.Listing != null)
        {
            transaction.Listing.MarkAsSold();
        }

        // One save writes the transaction and listing changes together.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Completed transaction {TransactionId}", transaction.Id);
    }

    /// <summary>
    /// Either the buyer or the seller may cancel; any other organization gets KeyNotFoundException.
    /// </summary>
    public async Task CancelTransactionAsync(Guid transactionId, Guid organizationId, string? reason = null, CancellationToken cancellationToken = default)
    {
        var transaction = await _context.Set<Transaction>()
            .FirstOrDefaultAsync(t => t.Id == transactionId && 
                (t.BuyerId == organizationId || t.SellerId == organizationId) && 
                t.DeletedAt == null, cancellationToken);

        if (transaction == null)
        {
            throw new KeyNotFoundException($"Transaction {transactionId} not found");
        }

        // The optional reason is passed to Transaction.Cancel; whether cancelling is allowed in
        // the current status is decided there.
        transaction.Cancel(reason);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Cancelled transaction {TransactionId}", transactionId);
    }

    #endregion
}
