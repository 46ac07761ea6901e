using AutoMapper;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// Handler for GetRollingStockListWithLoanStatusQuery – lists rolling stock with loan, photo and listing status
/// Related data is batch loaded in single queries instead of per-item queries
/// </summary>
public class GetRollingStockListWithLoanStatusHandler : IQueryHandler<GetRollingStockListWithLoanStatusQuery, Result<List<RollingStockWithLoanDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetRollingStockListWithLoanStatusHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<List<RollingStockWithLoanDto>>> HandleAsync(GetRollingStockListWithLoanStatusQuery request, CancellationToken cancellationToken = default)
    {
        // Organization is included but not read further below; only OrganizationId is copied to
        // the DTO.
        var query = _context.RollingStocks
            .Include(rs => rs.Organization)
            .AsQueryable();

        // Filter by organization if provided
        if (request.OrganizationId.HasValue)
        {
            query = query.Where(rs => rs.OrganizationId == request.OrganizationId.Value);
        }

        // Every matching item is materialised before any filter on loan state, and without an
        // organization filter this loads all rolling stock. The ids below feed Contains queries,
        // so an empty result makes each batch query return nothing.
        var items = await query.ToListAsync(cancellationToken);

        // Batch load all related data in single queries instead of per-item queries
        var rollingStockIds = items.Select(rs => rs.Id).ToList();

        // Get all active loans for these rolling stocks in one query
        var allLoans = await _context.EquipmentLoans
            .Include(l => l.Borrower)
            .Include(l => l.Organization)
            .Where(l => rollingStockIds.Contains(l.RollingStockId) && l.Status == LoanStatus.Active)
            .ToListAsync(cancellationToken);

        // Get all primary photos for these rolling stocks in one query
        var allPhotos = await _context.Photos
            .Where(p => rollingStockIds.Contains(p.EntityId) && p.EntityType == "RollingStock" && p.IsPrimary)
            .Select(p => new { p.EntityId, p.Url })
            .ToListAsync(cancellationToken);

        // Get all photo counts for these rolling stocks in one query instead of individual queries per item
        var allPhotoCounts = await _context.Photos
            .Where(p => rollingStockIds.Contains(p.EntityId) && p.EntityType == "RollingStock")
            .GroupBy(p => p.EntityId)
            .Select(g => new { EntityId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // Batch-load listing statuses for all items in a single query
        var listingStatusesByRs = (await _context.MarketplaceListings
            .Where(l => rollingStockIds.Contains(l.RollingStockId))
            .Select(l => new { l.RollingStockId, l.Status })
            .ToListAsync(cancellationToken))
            .GroupBy(x => x.RollingStockId)
            .ToDictionary(g => g.Key, g => (HasActive: g.Any(s => s.Status == ListingStatus.Active),
                                            HasSold: g.Any(s => s.Status == ListingStatus.Sold)));

        var dtos = new List<RollingStockWithLoanDto>();

        foreach (var item in items)
        {
            // If more than one active loan exists for an item, only the first one in query order
            // is reported; loans and photos are scanned linearly per item, so the cost grows with
            // items times loans.
            var activeLoan = allLoans.FirstOrDefault(l => l.RollingStockId == item.Id);
            // Items with no primary photo get an empty URL rather than null; with several
            // primaries, one is picked arbitrarily.
            var primaryPhoto = allPhotos.FirstOrDefault(p => p.EntityId == item.Id);

            var dto = new RollingStockWithLoanDto
            {
                Id = item.Id,
                Name = item.Name,
                RoadName = item.RoadName,
                RoadNumber = item.RoadNumber ?? string.Empty,
                Manufacturer = item.Manufacturer,
                ModelNumber = item.ModelNumber,
                Model = item.ModelNumber,
                Scale = item.Scale,
                PurchasePrice = item.PurchasePrice,
                CurrentValue = item.CurrentValue,
                Type = item.Type,
                Condition = item.Condition,
                HasDcc = item.HasDcc,
                PrimaryPhotoUrl = primaryPhoto?.Url ?? string.Empty,
                Era = item.Era,
                IsActive = item.IsActive,
                IsDuplicate = item.IsDuplicate,
                ParentItemId = item.ParentItemId,
                IsOnLoan = activeLoan != null,
                CurrentLoanId = activeLoan?.Id,
                BorrowerName = activeLoan?.Borrower?.DisplayName,
                LoanDueDate = activeLoan?.DueDate,
                IsOverdue = activeLoan != null && activeLoan.IsOverdue,
                OwnerClubId = item.OrganizationId
            };

            // POD6: Load default post-sale preferences from CustomFields
            if (item.CustomFields != null && item.CustomFields.TryGetValue("postSaleActionDefault", out var postSaleAction))
            {
                // Only string values are parsed; other stored types and unknown names leave
                // DefaultPostSaleAction unset. Enum.TryParse is case-sensitive here and also
                // accepts numeric text.
                if (postSaleAction is string postSaleActionStr && Enum.TryParse<PostSaleAction>(postSaleActionStr, out var action))
                    dto.DefaultPostSaleAction = action;
            }

            // Derive listing status: Sold if any sold listing exists, otherwise Active/Inactive from the item
            if (listingStatusesByRs.TryGetValue(item.Id, out var listingInfo))
            {
                dto.HasActiveListing = listingInfo.HasActive;
                // Any sold listing wins over an active one, so an item with both reports "Sold"
                // while HasActiveListing is still true.
                dto.DerivedStatus = listingInfo.HasSold ? "Sold" : (item.IsActive ? "Active" : "Inactive");
            }
            else
            {
                dto.HasActiveListing = false;
                dto.DerivedStatus = item.IsActive ? "Active" : "Inactive";
            }

            if (activeLoan != null)
            {
                dto.LoanStatus = activeLoan.IsOverdue ? "Overdue" : "On Loan";
                // The cast truncates toward zero, so 36 hours left gives 1 and 12 hours overdue
                // gives 0; the value only turns negative after a full day past due.
                dto.DaysUntilDue = (int)(activeLoan.DueDate - DateTime.UtcNow).TotalDays;

                // If the requesting user is the borrower, populate attribution
                if (request.UserId.HasValue && activeLoan.BorrowerId == request.UserId.Value)
                {
                    // Club attribution is shown only to the borrower; other callers get null even
                    // when the item is on loan.
                    dto.LoanedFromClub = activeLoan.Organization?.Name;
                }
            }
            else
            {
                dto.LoanStatus = "Available";
            }

            // Apply filters
            if (request.ShowOnlyLoaned && !dto.IsOnLoan)
                continue;

            if (request.ShowOnlyAvailable && dto.IsOnLoan)
                continue;

            dtos.Add(dto);
        }

        return Result<List<RollingStockWithLoanDto>>.Success(dtos);
    }
}
