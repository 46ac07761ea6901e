/*
 * Decides whether a member may borrow or renew equipment in one organization, by reading that
 * organization's loan policy and the member's loans, fees and waitlist entries through the
 * injected context. CanBorrowAsync runs its checks in a fixed order and stops at the first rule
 * that fails, so a member with several problems sees only the earliest message.
 * GetRemainingBorrowingSlotsAsync counts active loans the same way as the borrow limit check.
 * CanRenewLoanAsync finds the policy through the loan's organization id instead. The overloads
 * that take a string user id parse it and hand off to the Guid versions.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services;

public class LoanValidationService : ILoanValidationService
{
    private readonly IApplicationDbContext _context;

    public LoanValidationService(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<bool>> CanBorrowAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        // The policy is loaded together with the organization, and a missing organization gives
        // the same failure as a missing policy.
        var organization = await _context.Organizations
            .Include(o => o.LoanPolicy)
            .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken);

        if (organization?.LoanPolicy == null)
        {
            return Result<bool>.Failure("Organization or loan policy not found");
        }

        // Check for overdue loans if blocking is enabled
        if (organization.LoanPolicy.BlockMembersWithOverdueItems)
        {
            // A loan counts as overdue only while its status is Active and its due date is before
            // the current UTC time, so a loan that was returned late does not count here.
            var hasOverdueLoans = await _context.EquipmentLoans
                .AnyAsync(l => l.BorrowerId == userId && 
                              l.OrganizationId == organizationId &&
                              (l.Status == LoanStatus.Active && l.DueDate < DateTime.UtcNow), 
                              cancellationToken);

            if (hasOverdueLoans)
            {
                return Result<bool>.Failure("Cannot borrow items while you have overdue loans");
            }
        }

        // Check current loan count
        var currentLoans = await _context.EquipmentLoans
            .CountAsync(l => l.BorrowerId == userId && 
                            l.OrganizationId == organizationId &&
                            l.Status == LoanStatus.Active, 
                            cancellationToken);

        // With MaxItemsPerMember 3, a member with 3 active loans is refused and one with 2 is
        // allowed. A limit of zero or less refuses every request.
        if (currentLoans >= organization.LoanPolicy.MaxItemsPerMember)
        {
            return Result<bool>.Failure($"You have reached the maximum of {organization.LoanPolicy.MaxItemsPerMember} items");
        }

        // Check for suspension after a late return
        var lastReturn = await _context.EquipmentLoans
            .Where(l => l.BorrowerId == userId && 
                       l.OrganizationId == organizationId && 
                       l.ReturnDate != null &&
                       l.ReturnDate > l.DueDate.AddDays(organization.LoanPolicy.GracePeriodDays))
            .OrderByDescending(l => l.ReturnDate)
            .FirstOrDefaultAsync(cancellationToken);

        // Only the most recent loan returned after its due date plus the grace period is used. For
        // example, due on day 10 with 2 grace days and returned on day 13, it counts, and a 7-day
        // suspension ends on day 20. A suspension setting of zero turns this check off.
        if (lastReturn != null && organization.LoanPolicy.SuspensionDaysForLateReturn > 0)
        {
            var suspensionEndDate = lastReturn.ReturnDate!.Value.AddDays(organization.LoanPolicy.SuspensionDaysForLateReturn);
            if (suspensionEndDate > DateTime.UtcNow)
            {
                // TimeSpan.Days drops the fraction, so 2.6 days left is shown as 2, and less than
                // one day left is shown as 0 even though borrowing is still refused.
                var daysRemaining = (suspensionEndDate - DateTime.UtcNow).Days;
                return Result<bool>.Failure($"Your borrowing privileges are suspended for {daysRemaining} more days");
            }
        }

        // Check for outstanding fees (blocking if unpaid)
        var unpaidFees = await _context.LoanFees
            .Include(f => f.Loan)
            .Where(f => f.Loan.BorrowerId == userId && 
                       f.Loan.OrganizationId == organizationId && 
                       !f.IsPaid)
            .SumAsync(f => f.Amount, cancellationToken);

        // The unpaid amounts on all of the member's loans in this organization are added together,
        // and any total above zero refuses the request.
        if (unpaidFees > 0)
        {
            return Result<bool>.Failure($"Please pay outstanding fees of ${unpaidFees:F2} before borrowing");
        }

        return Result<bool>.Success(true);
    }

    public async Task<Result<int>> GetRemainingBorrowingSlotsAsync(
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var organization = await _context.Organizations
            .Include(o => o.LoanPolicy)
            .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken);

        if (organization?.LoanPolicy == null)
        {
            return Result<int>.Failure("Organization or loan policy not found");
        }

        var activeLoans = await _context.EquipmentLoans
            .CountAsync(l => l.BorrowerId == userId && 
                            l.OrganizationId == organizationId &&
                            l.Status == LoanStatus.Active, 
                            cancellationToken);

        // If the member has more active loans than the limit, this is negative. For example, a
        // limit of 2 with 3 active loans gives -1, which is reported as 0.
        var remainingSlots = organization.LoanPolicy.MaxItemsPerMember - activeLoans;

        return Result<int>.Success(Math.Max(0, remainingSlots));
    }

    public async Task<Result<bool>> CanRenewLoanAsync(
        Guid loanId,
        CancellationToken cancellationToken = default)
    {
        var loan = await _context.EquipmentLoans
            .Include(l => l.Organization)
            .FirstOrDefaultAsync(l => l.Id == loanId, cancellationToken);

        if (loan == null)
        {
            return Result<bool>.Failure("Loan not found");
        }

        if (loan.Status != LoanStatus.Active)
        {
            return Result<bool>.Failure("Only active loans can be renewed");
        }

        // The policy is looked up by the loan's organization id, not through the included
        // organization.
        var policy = await _context.LoanPolicies
            .FirstOrDefaultAsync(p => p.OrganizationId == loan.OrganizationId, cancellationToken);

        if (policy == null)
        {
            return Result<bool>.Failure("Loan policy not found");
        }

        if (!policy.AllowRenewals)
        {
            return Result<bool>.Failure("Renewals are not allowed for this organization");
        }

        // The renewal count is checked before any increase, so MaxRenewals 2 allows renewal at
        // counts 0 and 1. MaxRenewals 0 refuses renewal even when renewals are allowed.
        if (loan.RenewalCount >= policy.MaxRenewals)
        {
            return Result<bool>.Failure("Maximum renewal limit reached");
        }

        // Check if overdue
        if (!policy.AllowOverdueRenewal && loan.DueDate < DateTime.UtcNow)
        {
            // This is reached only when overdue renewal is not allowed and the due date has passed
            // in UTC. When overdue renewal is allowed, an overdue loan goes on to the waitlist
            // check.
            return Result<bool>.Failure("Overdue items cannot be renewed");
        }

        // Check for waitlist
        var hasWaitlist = await _context.LoanWaitlists
            .AnyAsync(w => w.RollingStockId == loan.RollingStockId && w.Status == LoanWaitlistStatus.Pending, 
                     cancellationToken);

        // Any pending waitlist entry for the same rolling stock refuses renewal, whoever made the
        // entry.
        if (hasWaitlist)
        {
            return Result<bool>.Failure("Cannot renew - other members are waiting for this item");
        }

        return Result<bool>.Success(true);
    }

    public async Task<Result<bool>> CanBorrowItemAsync(string userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        // A string that is not a Guid fails here, before any database query runs.
        if (!Guid.TryParse(userId, out var parsedUserId))
        {
            return Result<bool>.Failure("Invalid user ID format");
        }
        return await CanBorrowAsync(parsedUserId, organizationId, cancellationToken);
    }

    public async Task<Result<int>> GetAvailableLoanSlotsAsync(string userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(userId, out var parsedUserId))
        {
            return Result<int>.Failure("Invalid user ID format");
        }
        return await GetRemainingBorrowingSlotsAsync(parsedUserId, organizationId, cancellationToken);
    }
}
