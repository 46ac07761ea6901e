/*
 * Loads one marketplace listing by id together with its rolling stock, seller, organization and
 * offers, and flattens it into a detail DTO for display. When no listing matches, the handler
 * returns null instead of a DTO. Unlike the browse query's DTO, this one keeps the price in whole
 * cents and exposes the domain enums for status and type directly.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Marketplace;

public class GetMarketplaceListingQuery : IQuery<MarketplaceListingDetailDto>
{
    /// <summary>
    /// Matched against the listing's Id with no status filter, so a listing in any status is
    /// returned.
    /// </summary>
    public Guid ListingId { get; set; }
}

public class GetMarketplaceListingQueryHandler : IQueryHandler<GetMarketplaceListingQuery, MarketplaceListingDetailDto>
{
    private readonly IApplicationDbContext _context;

    public GetMarketplaceListingQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<MarketplaceListingDetailDto> HandleAsync(GetMarketplaceListingQuery query, CancellationToken cancellationToken)
    {
        // All four navigations are loaded eagerly because the mapping below reads them from the
        // in-memory entity. Offers is loaded in full only so the pending ones can be counted.
        var listing = await _context.MarketplaceListings
            .Include(l => l.RollingStock)
            .Include(l => l.Seller)
            .Include(l => l.Organization)
            .Include(l => l.Offers)
            .FirstOrDefaultAsync(l => l.Id == query.ListingId, cancellationToken);

        // Callers must handle a null result for an unknown id.
        if (listing == null)
            return null;

        // Map to detail DTO
        return new MarketplaceListingDetailDto
        {
            Id = listing.Id,
            Title = listing.Title,
            Description = listing.Description,
            AskingPriceCents = listing.AskingPriceCents,
            PriceNegotiable = listing.PriceNegotiable,
            Status = listing.Status,
            Type = listing.Type,
            CreatedAt = listing.CreatedAt,
            ActiveFrom = listing.ActiveFrom,
            ExpiresAt = listing.ExpiresAt,
            ViewCount = listing.ViewCount,
            WatcherCount = listing.WatcherCount,
            IsFeatured = listing.IsFeatured,
            RollingStockId = listing.RollingStockId,
            RollingStockType = listing.RollingStock.RollingStockType.ToString(),
            Scale = listing.RollingStock.Scale ?? string.Empty,
            Condition = listing.RollingStock.Condition.ToString(),
            Manufacturer = listing.RollingStock?.Manufacturer ?? string.Empty,
            RoadName = listing.RollingStock?.RoadName ?? string.Empty,
            RoadNumber = listing.RollingStock?.RoadNumber ?? string.Empty,
            ModelNumber = listing.RollingStock?.ModelNumber ?? string.Empty,
            DCCEquipped = listing.RollingStock?.DCCEquipped ?? false,
            DCCSoundEquipped = listing.RollingStock?.DCCSoundEquipped ?? false,
            SellerId = listing.SellerId,
            SellerName = listing.Seller.DisplayName ?? string.Empty,
            Location = listing.Organization.Address != null 
                ? $"{listing.Organization.Address.City}, {listing.Organization.Address.State}" 
                : "Location not provided",
            PhotoUrls = new List<string>(),
            ShippingOptions = listing.ShippingOptions,
            OfferCount = listing.Offers.Count(o => o.Status == OfferStatus.Pending)
        };
    }
}

/// <summary>
/// Detail view of a single listing. String fields default to empty rather than null, and the
/// handler also fills missing rolling stock text with empty strings.
/// </summary>
public class MarketplaceListingDetailDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Whole cents, for example 1999 for a price of 19.99.
    /// </summary>
    public int AskingPriceCents { get; set; }
    public bool PriceNegotiable { get; set; }
    public ListingStatus Status { get; set; }
    public ListingType Type { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ActiveFrom { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int ViewCount { get; set; }
    public int WatcherCount { get; set; }
    public bool IsFeatured { get; set; }
    public Guid RollingStockId { get; set; }
    public string RollingStockType { get; set; } = string.Empty;
    public string Scale { get; set; } = string.Empty;
    public string Condition { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string RoadName { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    public string ModelNumber { get; set; } = string.Empty;
    public bool DCCEquipped { get; set; }
    public bool DCCSoundEquipped { get; set; }
    public Guid SellerId { get; set; }
    public string SellerName { get; set; } = string.Empty;
    /// <summary>
    /// Either "City, State" built from the organization's address, or the fixed text "Location not
    /// provided" when there is no address.
    /// </summary>
    public string Location { get; set; } = string.Empty;
    /// <summary>
    /// Always an empty list when built by the handler.
    /// </summary>
    public List<string> PhotoUrls { get; set; } = new();
    public ShippingOptions ShippingOptions { get; set; } = new();
    /// <summary>
    /// Counts only offers whose status is Pending, not every offer on the listing.
    /// </summary>
    public int OfferCount { get; set; }
}
