/*
 * Works out and records fees on equipment loans, priced from the policy stored for the loan's
 * organization. CalculateFeesAsync only reads: it adds the policy's flat loan fee to a late fee
 * based on days past due, and saves nothing. ApplyFeesAsync writes a LoanFee row.
 * GetOutstandingFeesAsync and MarkFeesPaidAsync act only on stored rows, so a computed fee counts
 * as owed only once it has been applied.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services;

public class LoanFeeCalculationService : ILoanFeeCalculationService
{
    private readonly IApplicationDbContext _context;

    public LoanFeeCalculationService(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<LoanFeeDetails>> CalculateFeesAsync(Guid loanId, CancellationToken cancellationToken = default)
    {
        var loan = await _context.EquipmentLoans
            .Include(l => l.Organization)
            .FirstOrDefaultAsync(l => l.Id == loanId, cancellationToken);

        if (loan == null)
        {
            return Result<LoanFeeDetails>.Failure("Loan not found");
        }

        // Takes the first policy whose OrganizationId matches the loan's; without one nothing can
        // be priced, so the method fails.
        var policy = await _context.LoanPolicies
            .FirstOrDefaultAsync(p => p.OrganizationId == loan.OrganizationId, cancellationToken);

        if (policy == null)
        {
            return Result<LoanFeeDetails>.Failure("Loan policy not found");
        }

        var details = new LoanFeeDetails
        {
            LoanId = loanId,
            LoanFee = policy.LoanFee ?? 0
        };

        // Open loan past due, measured against now. Days drops partial days and the grace period
        // is subtracted first: due 10.5 days ago with GracePeriodDays 3 and LateFeePerDay 2.00
        // gives daysOverdue 10, lateDays 7 and LateFee 14.00. With no per-day rate, LateFee stays
        // 0 but DaysOverdue is still set.
        if (loan.ReturnDate == null && loan.DueDate < DateTime.UtcNow)
        {
            // Loan is overdue and not yet returned
            var daysOverdue = (DateTime.UtcNow - loan.DueDate).Days;
            var lateDays = Math.Max(0, daysOverdue - policy.GracePeriodDays);

            if (lateDays > 0)
            {
                if (policy.LateFeePerDay.HasValue)
                {
                    details.LateFee = lateDays * policy.LateFeePerDay.Value;
                }
            }
            details.DaysOverdue = Math.Max(0, daysOverdue - policy.GracePeriodDays);
        }
        else if (loan.ReturnDate != null)
        {
            // Loan has been returned
            if (loan.ReturnDate.Value > loan.DueDate)
            {
                // For a returned loan, lateness is fixed at the return date, so the fee stops
                // growing. A return on or before the due date leaves LateFee and DaysOverdue at 0.
                var daysLate = (loan.ReturnDate.Value - loan.DueDate).Days;
                var lateDays = Math.Max(0, daysLate - policy.GracePeriodDays);

                if (lateDays > 0)
                {
                    if (policy.LateFeePerDay.HasValue)
                    {
                        details.LateFee = lateDays * policy.LateFeePerDay.Value;
                    }
                }
                details.DaysOverdue = Math.Max(0, daysLate - policy.GracePeriodDays);
            }
        }

        details.TotalFees = details.LoanFee + details.LateFee;
        // Measured against now even for returned loans: true when past due by no more than
        // GracePeriodDays whole days, e.g. 2 days past with a grace of 3.
        details.IsInGracePeriod = loan.DueDate < DateTime.UtcNow && 
                                  (DateTime.UtcNow - loan.DueDate).Days <= policy.GracePeriodDays;

        return Result<LoanFeeDetails>.Success(details);
    }

    public async Task<Result<Guid>> ApplyFeesAsync(Guid loanId, LoanFeeType feeType, decimal amount, string description, CancellationToken cancellationToken = default)
    {
        var loan = await _context.EquipmentLoans
            .FirstOrDefaultAsync(l => l.Id == loanId, cancellationToken);

        if (loan == null)
        {
            return Result<Guid>.Failure("Loan not found");
        }

        // The amount is stored as given and is not checked against CalculateFeesAsync.
        var fee = new LoanFee
        {
            Id = Guid.NewGuid(),
            LoanId = loanId,
            FeeType = feeType,
            Amount = amount,
            Description = description,
            DateApplied = DateTime.UtcNow,
            IsPaid = false
        };

        _context.LoanFees.Add(fee);
        await _context.SaveChangesAsync(cancellationToken);

        return Result<Guid>.Success(fee.Id);
    }

    public async Task<Result<decimal>> GetOutstandingFeesAsync(string userId, Guid? organizationId = null, CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(userId, out var userGuid))
        {
            return Result<decimal>.Failure("Invalid user ID");
        }

        var query = _context.LoanFees
            .Include(f => f.Loan)
            .Where(f => f.Loan.BorrowerId == userGuid && !f.IsPaid);

        if (organizationId.HasValue)
        {
            query = query.Where(f => f.Loan.OrganizationId == organizationId.Value);
        }

        // Sums unpaid fees across all of the borrower's loans, optionally for one organization; EF
        // Core's SumAsync gives 0 when nothing matches.
        var total = await query.SumAsync(f => f.Amount, cancellationToken);
        return Result<decimal>.Success(total);
    }

    public async Task<Result<bool>> MarkFeesPaidAsync(Guid loanId, string transactionId, CancellationToken cancellationToken = default)
    {
        // Only unpaid fees are loaded, so fees already paid keep their DatePaid and transaction
        // id. With none, the method still returns true, and every fee in the batch shares one
        // transactionId.
        var fees = await _context.LoanFees
            .Where(f => f.LoanId == loanId && !f.IsPaid)
            .ToListAsync(cancellationToken);

        foreach (var fee in fees)
        {
            fee.IsPaid = true;
            fee.DatePaid = DateTime.UtcNow;
            fee.PaymentTransactionId = transactionId;
        }

        await _context.SaveChangesAsync(cancellationToken);
        return Result<bool>.Success(true);
    }
}

/// <summary>
/// TotalFees is LoanFee plus LateFee; DaysOverdue counts days beyond the grace period, not beyond
/// the due date.
/// </summary>
public class LoanFeeDetails
{
    public Guid LoanId { get; set; }
    public decimal LoanFee { get; set; }
    public decimal LateFee { get; set; }
    public decimal TotalFees { get; set; }
    public int DaysOverdue { get; set; }
    public bool IsInGracePeriod { get; set; }
}
