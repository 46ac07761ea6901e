/*
 * Returns every fee record of one loan as a LoanFeeDto, in whatever order the database yields,
 * because no ordering is applied.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Loans;

public class GetLoanFeesQuery : IQuery<Result<List<LoanFeeDto>>>
{
    public Guid LoanId { get; set; }
}

public class GetLoanFeesQueryHandler : IQueryHandler<GetLoanFeesQuery, Result<List<LoanFeeDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetLoanFeesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<List<LoanFeeDto>>> HandleAsync(
        GetLoanFeesQuery request,
        CancellationToken cancellationToken)
    {
        // The entity's Description maps to Reason and DatePaid maps to PaidDate. A loan with no
        // fees, or an id that matches nothing, gives Success with an empty list rather than the
        // "not found" failure the other single-loan queries return.
        var fees = await _context.LoanFees
            .Where(f => f.LoanId == request.LoanId)
            .Select(f => new LoanFeeDto
            {
                Id = f.Id,
                LoanId = f.LoanId,
                Amount = f.Amount,
                Reason = f.Description,
                DateApplied = f.DateApplied,
                IsPaid = f.IsPaid,
                PaidDate = f.DatePaid
            })
            .ToListAsync(cancellationToken);

        return Result<List<LoanFeeDto>>.Success(fees);
    }
}
