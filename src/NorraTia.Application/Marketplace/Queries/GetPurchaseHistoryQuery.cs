/*
 * Returns one page of the current user's marketplace purchases, seen either as buyer or as seller,
 * with failed purchases left out. The handler builds a filtered EF Core query and counts every
 * matching row. It then fetches one page, newest first, together with each listing's shipping cost
 * and first photo. The page is mapped in memory to display items, with cents turned into decimal
 * amounts and the other party picked by the view.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Marketplace.Queries;

public class GetPurchaseHistoryQuery : IQuery<PurchaseHistoryResult>
{
    /// <summary>
    /// Only the exact, case-sensitive string "buyer" selects the buyer view; any other value acts
    /// as seller, both when filtering and when choosing the other party.
    /// </summary>
    public string View { get; set; } = "buyer"; // "buyer" or "seller"
    /// <summary>
    /// Page numbers start at 1: page 3 with size 20 skips 40 rows.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class PurchaseHistoryResult
{
    public List<PurchaseHistoryItem> Purchases { get; set; } = new();
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
    public int CurrentPage { get; set; }
}

public class PurchaseHistoryItem
{
    public Guid Id { get; set; }
    public DateTime PurchaseDate { get; set; }
    public string Status { get; set; } = string.Empty;

    // Item
    public string ItemTitle { get; set; } = string.Empty;
    public string ItemDescription { get; set; } = string.Empty;
    public string? PrimaryPhotoUrl { get; set; }

    // User (seller or buyer depending on view)
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;

    // Amounts
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// Not stored on the purchase; it is derived as TotalAmount minus ShippingAmount.
    /// </summary>
    public decimal ItemAmount { get; set; }
    public decimal ShippingAmount { get; set; }
    public decimal PlatformFee { get; set; }
    public decimal SellerPayout { get; set; }

    // Shipping
    public bool UseLocalPickup { get; set; }
    public string? TrackingNumber { get; set; }
    public string? TrackingCarrier { get; set; }
    public DateTime? ShippedAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
}

public class GetPurchaseHistoryQueryHandler : IQueryHandler<GetPurchaseHistoryQuery, PurchaseHistoryResult>
{
    private readonly IApplicationDbContext _context;

    public GetPurchaseHistoryQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<PurchaseHistoryResult> HandleAsync(GetPurchaseHistoryQuery query, CancellationToken cancellationToken)
    {
        // Every query is scoped to this user, so a missing user context throws instead of
        // returning purchases.
        var currentUserId = _context.CurrentUserId ?? throw new InvalidOperationException("No user context");

        // These includes let the in-memory mapping read listing, photo, buyer and seller data
        // after the query runs.
        var purchasesQuery = _context.MarketplacePurchases
            .Include(p => p.Listing)
                .ThenInclude(l => l.Photos)
            .Include(p => p.Buyer)
            .Include(p => p.Listing.Seller)
            .Where(p => p.Status != Domain.Enums.PurchaseStatus.Failed); // Exclude failed purchases

        // Filter based on view
        if (query.View == "buyer")
        {
            purchasesQuery = purchasesQuery.Where(p => p.BuyerId == currentUserId);
        }
        else
        {
            purchasesQuery = purchasesQuery.Where(p => p.Listing.SellerId == currentUserId);
        }

        // Counted before paging, so TotalCount covers all matching rows, not just this page.
        var totalCount = await purchasesQuery.CountAsync(cancellationToken);

        var purchases = await purchasesQuery
            .OrderByDescending(p => p.CreatedAt)
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .Select(p => new
            {
                Purchase = p,
                ShippingCents = p.UseLocalPickup ? 0 : (p.Listing.ShippingOptions.DomesticShippingCents ?? 0),
                PrimaryPhoto = p.Listing.Photos
                    .Where(photo => photo.DeletedAt == null)
                    .OrderBy(photo => photo.DisplayOrder)
                    .Select(photo => photo.StorageUrl)
                    .FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        var items = purchases.Select(x =>
        {
            var p = x.Purchase;
            // Dividing by 100m keeps exact decimal values: 2599 cents becomes 25.99.
            var totalAmount = p.TotalAmountCents / 100m;
            var shippingAmount = x.ShippingCents / 100m;
            return new PurchaseHistoryItem
            {
                Id = p.Id,
                PurchaseDate = p.CompletedAt ?? p.CreatedAt,
                Status = MapPurchaseStatus(p.Status),
                ItemTitle = p.Listing.Title,
                ItemDescription = p.Listing.Description ?? string.Empty,
                PrimaryPhotoUrl = x.PrimaryPhoto,

                // User info based on view
                UserId = query.View == "buyer" ? p.Listing.SellerId : p.BuyerId,
                UserName = query.View == "buyer" ? p.Listing.Seller.DisplayName : p.Buyer.DisplayName,
                UserEmail = query.View == "buyer" ? p.Listing.Seller.Email! : p.Buyer.Email!,

                TotalAmount = totalAmount,
                ItemAmount = totalAmount - shippingAmount,
                ShippingAmount = shippingAmount,
                PlatformFee = p.PlatformFeeCents / 100m,
                SellerPayout = p.SellerPayoutCents / 100m,

                UseLocalPickup = p.UseLocalPickup,
                TrackingNumber = p.TrackingNumber,
                TrackingCarrier = p.TrackingCarrier,
                ShippedAt = p.ShippedAt,
                DeliveredAt = p.DeliveredAt
            };
        }).ToList();

        return new PurchaseHistoryResult
        {
            Purchases = items,
            TotalCount = totalCount,
            TotalPages = (int)Math.Ceiling(totalCount / (double)query.PageSize),
            CurrentPage = query.Page
        };
    }

    /// <summary>
    /// Turns the enum into a display label, and any value not listed becomes "Unknown"; Failed has
    /// a label even though the query above excludes it.
    /// </summary>
    private string MapPurchaseStatus(Domain.Enums.PurchaseStatus status)
    {
        return status switch
        {
            Domain.Enums.PurchaseStatus.PaymentPending => "Payment Pending",
            Domain.Enums.PurchaseStatus.Completed => "Completed",
            Domain.Enums.PurchaseStatus.Failed => "Failed",
            Domain.Enums.PurchaseStatus.Refunded => "Refunded",
            _ => "Unknown"
        };
    }
}
