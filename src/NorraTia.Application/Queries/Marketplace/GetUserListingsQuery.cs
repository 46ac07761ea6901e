/*
 * Lists every marketplace listing owned by the current user, newest first, as summary rows with
 * offer counts. The handler takes the seller id from the context's CurrentUserId. It projects
 * straight to UserListingDto inside the query, so filtering, ordering and counting all happen in
 * the database, and no paging is applied.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Marketplace;

public class GetUserListingsQuery : IQuery<List<UserListingDto>>
{
    // No parameters - uses current user from context
}

public class GetUserListingsQueryHandler : IQueryHandler<GetUserListingsQuery, List<UserListingDto>>
{
    private readonly IApplicationDbContext _context;

    public GetUserListingsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<UserListingDto>> HandleAsync(GetUserListingsQuery query, CancellationToken cancellationToken)
    {
        // Without a current user, the handler throws rather than returning an empty list.
        var userId = _context.CurrentUserId ?? throw new InvalidOperationException("No user context");

        // The Select projection is translated to SQL. The ! after RollingStock only silences the
        // nullable warning and does nothing at run time.
        return await _context.MarketplaceListings
            .Include(l => l.RollingStock)
            .Include(l => l.Offers)
            .Where(l => l.SellerId == userId)
            .OrderByDescending(l => l.CreatedAt)
            .Select(l => new UserListingDto
            {
                Id = l.Id,
                Title = l.Title,
                Status = l.Status,
                AskingPriceCents = l.AskingPriceCents,
                SalePriceCents = l.SalePriceCents,
                CreatedAt = l.CreatedAt,
                ActiveFrom = l.ActiveFrom,
                ExpiresAt = l.ExpiresAt,
                SoldAt = l.SoldAt,
                ViewCount = l.ViewCount,
                WatcherCount = l.WatcherCount,
                RoadName = l.RollingStock!.RoadName ?? string.Empty,
                RoadNumber = l.RollingStock.RoadNumber ?? string.Empty,
                Scale = l.RollingStock.Scale ?? string.Empty,
                Condition = l.RollingStock.Condition.ToString(),
                TotalOfferCount = l.Offers.Count,
                PendingOfferCount = l.Offers.Count(o => o.Status == OfferStatus.Pending)
            })
            .ToListAsync(cancellationToken);
    }
}

/// <summary>
/// Summary row per listing. TotalOfferCount counts offers in every status, while PendingOfferCount
/// counts only Pending ones.
/// </summary>
public class UserListingDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public ListingStatus Status { get; set; }
    public int AskingPriceCents { get; set; }
    public int? SalePriceCents { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ActiveFrom { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? SoldAt { get; set; }
    public int ViewCount { get; set; }
    public int WatcherCount { get; set; }
    public string RoadName { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    public string Scale { get; set; } = string.Empty;
    public string Condition { get; set; } = string.Empty;
    public int TotalOfferCount { get; set; }
    public int PendingOfferCount { get; set; }
    /// <summary>
    /// Not set by GetUserListingsQueryHandler, so it stays null.
    /// </summary>
    public string? PrimaryPhotoUrl { get; set; }
}
