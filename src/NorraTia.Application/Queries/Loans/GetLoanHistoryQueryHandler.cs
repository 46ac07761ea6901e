/*
 * Returns one page of equipment loan history, narrowed by optional organization, borrower, rolling
 * stock and checkout-date filters, along with the total number of matching loans. Each filter is
 * added to a single query only when its value is set. The count runs on that filtered query before
 * ordering and paging, so it covers every match and not just one page. The page is then projected
 * into LoanHistoryDto rows, with overdue fields derived from the return and due dates.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.Loans;

/// <summary>
/// Handler for GetLoanHistoryQuery
/// </summary>
public class GetLoanHistoryQueryHandler : IQueryHandler<GetLoanHistoryQuery, Result<LoanHistoryResult>>
{
    private readonly IApplicationDbContext _context;

    public GetLoanHistoryQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<LoanHistoryResult>> HandleAsync(GetLoanHistoryQuery request, CancellationToken cancellationToken)
    {
        var query = _context.EquipmentLoans
            .Include(l => l.Organization)
            .Include(l => l.Equipment)
            .Include(l => l.Borrower)
            .AsQueryable();

        // Filters build on each other, so a loan must pass every filter that has a value; if none
        // is set, all loans match.
        if (request.OrganizationId.HasValue)
            query = query.Where(l => l.OrganizationId == request.OrganizationId.Value);

        if (request.BorrowerId.HasValue)
            query = query.Where(l => l.BorrowerId == request.BorrowerId.Value);

        if (request.RollingStockId.HasValue)
            query = query.Where(l => l.RollingStockId == request.RollingStockId.Value);

        // Both date bounds compare CheckoutDate and are inclusive, so a loan checked out exactly
        // on StartDate or EndDate is included.
        if (request.StartDate.HasValue)
            query = query.Where(l => l.CheckoutDate >= request.StartDate.Value);

        if (request.EndDate.HasValue)
            query = query.Where(l => l.CheckoutDate <= request.EndDate.Value);

        // The count is taken before Skip and Take, so TotalCount is the full match count that
        // callers can use to work out page totals.
        var totalCount = await query.CountAsync(cancellationToken);

        // Newest checkouts come first; page 3 with size 20 skips 40 rows and takes 20. DaysOverdue
        // uses TimeSpan.Days, so it counts whole days only: a loan returned 3.5 days late gives 3,
        // and one returned a few hours late has WasOverdue true but DaysOverdue 0.
        var loans = await query
            .OrderByDescending(l => l.CheckoutDate)
            .Skip((request.PageNumber - 1) * request.PageSize)
            .Take(request.PageSize)
            .Select(l => new LoanHistoryDto
            {
                Id = l.Id,
                ClubName = l.Organization!.Name ?? string.Empty,
                EquipmentName = $"{l.Equipment!.RoadName} {l.Equipment.RoadNumber}".Trim(),
                RoadName = l.Equipment!.RoadName ?? string.Empty,
                RoadNumber = l.Equipment.RoadNumber ?? string.Empty,
                BorrowerName = l.Borrower!.DisplayName ?? string.Empty,
                CheckoutDate = l.CheckoutDate,
                DueDate = l.DueDate,
                ReturnDate = l.ReturnDate,
                ConditionAtCheckout = l.ConditionAtCheckout,
                ConditionAtReturn = l.ConditionAtReturn,
                Status = l.Status,
                RenewalCount = l.RenewalCount,
                WasOverdue = l.ReturnDate.HasValue && l.ReturnDate.Value > l.DueDate,
                DaysOverdue = l.ReturnDate.HasValue && l.ReturnDate.Value > l.DueDate
                    ? (l.ReturnDate.Value - l.DueDate).Days
                    : 0
            })
            .ToListAsync(cancellationToken);

        // PageNumber and PageSize are passed back exactly as the request gave them.
        return Result<LoanHistoryResult>.Success(new LoanHistoryResult
        {
            Loans = loans,
            TotalCount = totalCount,
            PageNumber = request.PageNumber,
            PageSize = request.PageSize
        });
    }
}
