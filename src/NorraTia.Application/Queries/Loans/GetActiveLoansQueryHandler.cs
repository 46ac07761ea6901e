/*
 * Lists equipment loans with Active status, plus Overdue ones when the request asks for them,
 * optionally narrowed to one organization and one borrower, with the soonest due date first. The
 * filters are stacked on one IQueryable, and the mapping to LoanDto sits inside Select, so all of
 * it runs as a single database query when ToListAsync is called.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Loans;

public class GetActiveLoansQueryHandler : IQueryHandler<GetActiveLoansQuery, Result<List<LoanDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetActiveLoansQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<List<LoanDto>>> HandleAsync(GetActiveLoansQuery request, CancellationToken cancellationToken)
    {
        var query = _context.EquipmentLoans
            .Include(l => l.Organization)
            .Include(l => l.Equipment)
            .Include(l => l.Borrower)
            .Where(l => l.Status == LoanStatus.Active || (request.IncludeOverdue && l.Status == LoanStatus.Overdue));

        // Each optional filter adds another Where, and these are ANDed together; a null id leaves
        // that dimension unrestricted.
        if (request.OrganizationId.HasValue)
        {
            query = query.Where(l => l.OrganizationId == request.OrganizationId.Value);
        }

        if (request.BorrowerId.HasValue)
        {
            query = query.Where(l => l.BorrowerId == request.BorrowerId.Value);
        }

        // Sorting ascending by DueDate puts loans that are most past due first, then the ones due
        // soonest.
        var loans = await query
            .OrderBy(l => l.DueDate)
            .Select(l => new LoanDto
            {
                Id = l.Id,
                ClubId = l.OrganizationId,
                ClubName = l.Organization.Name ?? string.Empty,
                RollingStockId = l.RollingStockId,
                EquipmentName = string.Format("{0} {1}", l.Equipment.RoadName, l.Equipment.RoadNumber).Trim(),
                RoadName = l.Equipment.RoadName ?? string.Empty,
                RoadNumber = l.Equipment.RoadNumber ?? string.Empty,
                BorrowerId = l.BorrowerId,
                BorrowerName = l.Borrower.DisplayName ?? string.Empty,
                BorrowerEmail = l.Borrower.Email ?? string.Empty,
                CheckoutDate = l.CheckoutDate,
                DueDate = l.DueDate,
                ConditionAtCheckout = l.ConditionAtCheckout,
                CheckoutNotes = l.CheckoutNotes,
                Status = l.Status,
                IsOverdue = l.IsOverdue,
                DaysOverdue = l.DaysOverdue,
                DaysUntilDue = l.DaysUntilDue,
                RenewalCount = l.RenewalCount
            })
            .ToListAsync(cancellationToken);

        // When no loan matches, this still returns Success with an empty list rather than a
        // failure.
        return Result<List<LoanDto>>.Success(loans);
    }
}
