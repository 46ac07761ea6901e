/*
 * Loads one equipment loan by id, with its equipment, borrower and organization, and maps it to a
 * LoanDetailsDto. If no row has that id, it returns a failure result with "Loan not found" instead
 * of throwing.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Loans;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Loans;

public class GetLoanDetailsQuery : IQuery<Result<LoanDetailsDto>>
{
    public Guid LoanId { get; set; }
}

public class GetLoanDetailsQueryHandler : IQueryHandler<GetLoanDetailsQuery, Result<LoanDetailsDto>>
{
    private readonly IApplicationDbContext _context;

    public GetLoanDetailsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<LoanDetailsDto>> HandleAsync(
        GetLoanDetailsQuery request,
        CancellationToken cancellationToken)
    {
        var loan = await _context.EquipmentLoans
            .Include(l => l.Equipment)
            .Include(l => l.Borrower)
            .Include(l => l.Organization)
            .FirstOrDefaultAsync(l => l.Id == request.LoanId, cancellationToken);

        // FirstOrDefaultAsync returns null when no loan has the requested id.
        if (loan == null)
        {
            return Result<LoanDetailsDto>.Failure("Loan not found");
        }

        // DueDate is exposed as ExpectedReturnDate, BorrowerId and Status are turned into strings,
        // and RollingStockId becomes EquipmentId. LateFees and PurchasePrice are always zero here
        // because no fee data is read.
        var loanDetails = new LoanDetailsDto
        {
            Id = loan.Id,
            EquipmentId = loan.RollingStockId,
            BorrowerId = loan.BorrowerId.ToString(),
            BorrowerName = loan.Borrower.DisplayName,
            CheckoutDate = loan.CheckoutDate,
            ExpectedReturnDate = loan.DueDate,
            ReturnDate = loan.ReturnDate,
            Status = loan.Status.ToString(),
            LateFees = 0m,
            PurchasePrice = 0m
        };

        return Result<LoanDetailsDto>.Success(loanDetails);
    }
}
