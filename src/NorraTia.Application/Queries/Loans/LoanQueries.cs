/*
 * Fetches a single loan by id, with its organization, equipment and borrower, and maps it to
 * LoanDto, returning a failure result with "Loan not found" when no row matches. The overdue
 * figures are computed in memory against one UtcNow snapshot. Navigations are read with
 * null-conditional operators, so a missing related row yields empty strings instead of an
 * exception.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Loans;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Loans;

// GetLoanByIdQuery and handler
public class GetLoanByIdQuery : IQuery<Result<LoanDto>>
{
    public Guid LoanId { get; set; }
}

public class GetLoanByIdQueryHandler : IQueryHandler<GetLoanByIdQuery, Result<LoanDto>>
{
    private readonly IApplicationDbContext _context;

    public GetLoanByIdQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<LoanDto>> HandleAsync(GetLoanByIdQuery request, CancellationToken cancellationToken)
    {
        var loan = await _context.EquipmentLoans
            .Include(l => l.Organization)
            .Include(l => l.Equipment)
            .Include(l => l.Borrower)
            .FirstOrDefaultAsync(l => l.Id == request.LoanId, cancellationToken);

        if (loan == null)
        {
            return Result<LoanDto>.Failure("Loan not found");
        }

        // Reading the clock once makes IsOverdue, DaysOverdue and DaysUntilDue all compare against
        // the same instant.
        var now = DateTime.UtcNow;
        // TimeSpan.Days counts whole days only. An Active loan due 3.5 days ago gets IsOverdue
        // true, DaysOverdue 3 and DaysUntilDue 0. A loan due in 10 hours gets DaysUntilDue 0. An
        // Overdue-status loan with a future DueDate is still IsOverdue but has DaysOverdue 0. Any
        // other status is never overdue here.
        return Result<LoanDto>.Success(new LoanDto
        {
            Id = loan.Id,
            ClubId = loan.OrganizationId,
            ClubName = loan.Organization?.Name ?? string.Empty,
            RollingStockId = loan.RollingStockId,
            EquipmentName = loan.Equipment != null ? $"{loan.Equipment.RoadName} {loan.Equipment.RoadNumber}" : string.Empty,
            RoadName = loan.Equipment?.RoadName ?? string.Empty,
            RoadNumber = loan.Equipment?.RoadNumber ?? string.Empty,
            BorrowerId = loan.BorrowerId,
            BorrowerName = loan.Borrower?.DisplayName ?? string.Empty,
            BorrowerEmail = loan.Borrower?.Email ?? string.Empty,
            CheckoutDate = loan.CheckoutDate,
            DueDate = loan.DueDate,
            ConditionAtCheckout = loan.ConditionAtCheckout,
            CheckoutNotes = loan.CheckoutNotes,
            Status = loan.Status,
            IsOverdue = loan.Status == LoanStatus.Overdue || (loan.Status == LoanStatus.Active && loan.DueDate < now),
            DaysOverdue = (loan.Status == LoanStatus.Overdue || loan.Status == LoanStatus.Active) && loan.DueDate < now ? (now - loan.DueDate).Days : 0,
            DaysUntilDue = loan.DueDate > now ? (loan.DueDate - now).Days : 0,
            RenewalCount = loan.RenewalCount
        });
    }
}
