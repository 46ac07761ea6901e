/*
 * Checks out one piece of rolling stock to a borrower and returns the new loan's id and due date.
 * It refuses the checkout if the item is already on loan, if the member already holds the maximum
 * number of items allowed, or if the policy blocks members with overdue loans and the member has
 * one. It reads the organization's loan policy first and creates a default policy if none exists.
 * The loan, and any new policy, is saved before the confirmation is sent, so a failed notification
 * never undoes the checkout.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Loans;

public class CheckoutEquipmentCommandHandler : ICommandHandler<CheckoutEquipmentCommand, Result<CheckoutEquipmentResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILoanNotificationService _loanNotificationService;

    public CheckoutEquipmentCommandHandler(IApplicationDbContext context, ILoanNotificationService loanNotificationService)
    {
        _context = context;
        _loanNotificationService = loanNotificationService;
    }

    public async Task<Result<CheckoutEquipmentResult>> HandleAsync(CheckoutEquipmentCommand request, CancellationToken cancellationToken)
    {
        // Check if equipment is already checked out
        var existingLoan = await _context.EquipmentLoans
            .FirstOrDefaultAsync(l => l.RollingStockId == request.RollingStockId && l.Status == LoanStatus.CheckedOut, cancellationToken);
        
        // The match is on the rolling stock id and checked-out status alone, with no organization
        // filter, so any active loan of this item blocks a new one.
        if (existingLoan != null)
            return Result<CheckoutEquipmentResult>.Failure("Equipment is already checked out");

        // Get loan policy (or create default if none exists)
        var policy = await _context.LoanPolicies
            .FirstOrDefaultAsync(p => p.OrganizationId == request.OrganizationId, cancellationToken);
        
        // The default policy is only tracked here. It is written by the single SaveChangesAsync
        // below, so it is not saved if a later check returns a failure first.
        if (policy == null)
        {
            policy = new LoanPolicy
            {
                OrganizationId = request.OrganizationId,
                MaxLoanDurationDays = 14,
                MaxItemsPerMember = 5
            };
            _context.LoanPolicies.Add(policy);
        }

        // Check member's current loan count
        var currentLoanCount = await _context.EquipmentLoans
            .CountAsync(l => l.BorrowerId == request.BorrowerId && 
                           l.OrganizationId == request.OrganizationId && 
                           l.Status == LoanStatus.CheckedOut, cancellationToken);
        
        // Only active loans in this organization count. With a limit of 5, a member holding 4
        // loans may take one more, and a member holding 5 is refused.
        if (currentLoanCount >= policy.MaxItemsPerMember)
            return Result<CheckoutEquipmentResult>.Failure($"Member has reached the maximum loan limit of {policy.MaxItemsPerMember} items");

        // Check for overdue items if policy blocks members with overdue items
        if (policy?.BlockMembersWithOverdueItems == true)
        {
            // A loan counts as overdue when it is still checked out and its due date is earlier
            // than the current UTC time.
            var hasOverdueItems = await _context.EquipmentLoans
                .AnyAsync(l => l.BorrowerId == request.BorrowerId && 
                             l.OrganizationId == request.OrganizationId && 
                             l.Status == LoanStatus.CheckedOut && 
                             l.DueDate < DateTime.UtcNow, cancellationToken);
            
            if (hasOverdueItems)
                return Result<CheckoutEquipmentResult>.Failure("Member has overdue items and cannot checkout new equipment");
        }

        // Calculate due date
        var maxLoanDuration = policy?.MaxLoanDurationDays ?? 7;
        // The requested duration is capped at the policy maximum. With a maximum of 14 days, a
        // request for 30 days gives 14, a request for 10 gives 10, and no request gives 14.
        var loanDuration = Math.Min(request.LoanDurationDays ?? maxLoanDuration, maxLoanDuration);
        var dueDate = DateTime.UtcNow.AddDays(loanDuration);

        // Create loan
        var loan = new EquipmentLoan
        {
            OrganizationId = request.OrganizationId,
            RollingStockId = request.RollingStockId,
            BorrowerId = request.BorrowerId,
            CheckedOutById = request.CheckedOutById,
            CheckoutDate = DateTime.UtcNow,
            DueDate = dueDate,
            ConditionAtCheckout = request.ConditionAtCheckout,
            CheckoutNotes = request.CheckoutNotes,
            CheckoutPhotoUrl = request.CheckoutPhotoUrl,
            Status = LoanStatus.CheckedOut,
            RenewalCount = 0
        };

        await _context.EquipmentLoans.AddAsync(loan, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        // Send checkout confirmation
        try
        {
            // The loan is already committed at this point, so an exception from the notification
            // is swallowed and the handler still returns success.
            await _loanNotificationService.SendCheckoutConfirmationAsync(loan.Id, cancellationToken);
        }
        catch (Exception)
        {
            // Don't fail the checkout
        }

        return Result<CheckoutEquipmentResult>.Success(new CheckoutEquipmentResult
        {
            LoanId = loan.Id,
            DueDate = dueDate,
            Success = true
        });
    }
}
