/*
 * Marks an organization's active loans whose due date has passed as overdue and, when that
 * organization's loan policy sets a positive daily late fee, adds an unpaid late-fee record for
 * each of them. HandleAsync loads the matching loans with their equipment, borrower and
 * organization, changes them in memory while counting loans, fees and fee totals into the result,
 * and commits everything with one SaveChangesAsync at the end. Processed loans become Overdue and
 * the query selects only Active ones, so a later run does not pick the same loan up again.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Loans;

public class ProcessOverdueLoansCommandHandler : ICommandHandler<ProcessOverdueLoansCommand, Result<ProcessOverdueLoansResult>>
{
    private readonly IApplicationDbContext _context;

    public ProcessOverdueLoansCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<ProcessOverdueLoansResult>> HandleAsync(ProcessOverdueLoansCommand request, CancellationToken cancellationToken)
    {
        var result = new ProcessOverdueLoansResult();
        
        // Find overdue loans
        var overdueLoans = await _context.EquipmentLoans
            .Include(l => l.Equipment)
            .Include(l => l.Borrower)
            .Include(l => l.Organization)
            .Where(l => l.OrganizationId == request.OrganizationId)
            .Where(l => l.Status == LoanStatus.Active && l.DueDate < DateTime.UtcNow)
            .ToListAsync(cancellationToken);

        foreach (var loan in overdueLoans)
        {
            // Update status
            loan.Status = LoanStatus.Overdue;
            
            // Calculate days overdue
            var daysOverdue = (DateTime.UtcNow - loan.DueDate).Days;
            
            // Get loan policy for late fees
            var policy = await _context.LoanPolicies
                .FirstOrDefaultAsync(p => p.OrganizationId == request.OrganizationId, cancellationToken);
            
            // The pattern is false for a missing policy, a null rate or a rate of zero, and no fee
            // is added; with a rate of 1.50 and 3 days overdue, the fee is 4.50.
            if (policy?.LateFeePerDay is > 0)
            {
                // Create late fee
                var lateFee = new LoanFee
                {
                    LoanId = loan.Id,
                    FeeType = LoanFeeType.LateFee,
                    Amount = policy.LateFeePerDay.Value * daysOverdue,
                    Description = $"Late fee for {daysOverdue} days overdue",
                    DateApplied = DateTime.UtcNow,
                    IsPaid = false
                };
                
                _context.LoanFees.Add(lateFee);
                result.FeesGenerated++;
                result.TotalFeesAmount += lateFee.Amount;
            }
            
            result.ProcessedLoanIds.Add(loan.Id.ToString());
            result.LoansProcessed++;
        }
        
        // Status changes and new fees are saved together; with no overdue loans this still runs
        // and the result holds zeros.
        await _context.SaveChangesAsync(cancellationToken);
        
        return Result<ProcessOverdueLoansResult>.Success(result);
    }
}
