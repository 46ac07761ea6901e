/*
 * Renews an active equipment loan by pushing its due date forward, then emails the borrower and
 * logs the outcome. The handler loads the loan with its equipment, borrower and organization,
 * checks permission and the organization's loan policy, then updates and saves the loan. Every
 * rejection and every exception comes back as a failed Result rather than being thrown, and
 * success carries the loan's Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Loans;

/// <summary>
/// Input for a renewal. A null AdditionalDays means the policy's DefaultLoanDurationDays is used as
/// the extension.
/// </summary>
public class RenewLoanCommand : ICommand<Result<Guid>>
{
    public Guid LoanId { get; set; }
    public int? AdditionalDays { get; set; } // Optional: use default if not specified
    public string? RenewalReason { get; set; }
}

public class RenewLoanCommandHandler : ICommandHandler<RenewLoanCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILoanNotificationService _notificationService;
    private readonly ILogger<RenewLoanCommandHandler> _logger;

    public RenewLoanCommandHandler(
        IApplicationDbContext context,
        ILoanNotificationService notificationService,
        ILogger<RenewLoanCommandHandler> logger)
    {
        _context = context;
        _notificationService = notificationService;
        _logger = logger;
    }

    /// <summary>
    /// Each check returns a failure on the first rule broken, so the loan is changed and saved only
    /// once all checks pass.
    /// </summary>
    public async Task<Result<Guid>> HandleAsync(RenewLoanCommand request, CancellationToken cancellationToken)
    {
        try
        {
            // Find the loan
            var loan = await _context.EquipmentLoans
                .Include(l => l.Equipment)
                .Include(l => l.Borrower)
                .Include(l => l.Organization)
                .FirstOrDefaultAsync(l => l.Id == request.LoanId, cancellationToken);

            if (loan == null)
            {
                return Result<Guid>.Failure("Loan not found");
            }

            // Renewals that are rejected here leave the loan untouched.
            if (loan.Status != NorraTia.Domain.Enums.LoanStatus.Active)
            {
                return Result<Guid>.Failure("Only active loans can be renewed");
            }

            var currentUserId = _context.CurrentUserId;
            var org = loan.BorrowerId;
            // Renewal is allowed when the caller's Id matches the loan's BorrowerId, or when the
            // caller holds an Owner or Admin membership in the loan's organization.
            if (org != currentUserId && !await _context.OrganizationMemberships.AnyAsync(
                    m => m.OrganizationId == loan.OrganizationId && m.UserId == currentUserId
                        && (m.Role == OrganizationRole.Owner || m.Role == OrganizationRole.Admin),
                    cancellationToken))
            {
                return Result<Guid>.Failure("You don't have permission to renew this loan");
            }

            // Get loan policy
            var policy = await _context.LoanPolicies
                .FirstOrDefaultAsync(p => p.OrganizationId == loan.OrganizationId, cancellationToken);

            // The policy is looked up by the loan's organization, and the first match is used.
            if (policy == null)
            {
                return Result<Guid>.Failure("No loan policy found for this club");
            }

            // Check renewal limit
            if (loan.RenewalCount >= policy.MaxRenewals)
            {
                // RenewalCount is checked before it is incremented. With MaxRenewals of 2, counts
                // 0 and 1 pass and the third attempt fails.
                return Result<Guid>.Failure($"This loan has reached the maximum number of renewals ({policy.MaxRenewals})");
            }

            // Check if overdue renewals are allowed
            if (loan.IsOverdue && !policy.AllowOverdueRenewal)
            {
                return Result<Guid>.Failure("Overdue loans cannot be renewed. Please return the item first.");
            }

            // Calculate new due date
            var extensionDays = request.AdditionalDays ?? policy.DefaultLoanDurationDays;
            // The extension counts from the old due date. A loan due on day 10 with a 14-day
            // extension becomes due on day 24.
            var newDueDate = loan.DueDate.AddDays(extensionDays);

            // If loan is overdue, restart from today
            if (loan.IsOverdue)
            {
                // An overdue loan counts from now instead, so the renewal still gives the full
                // extension.
                newDueDate = DateTime.UtcNow.AddDays(extensionDays);
            }

            // Update loan
            loan.DueDate = newDueDate;
            loan.LastRenewedDate = DateTime.UtcNow;
            loan.RenewalCount++;
            loan.UpdatedAt = DateTime.UtcNow;

            // The changes are saved before the email is sent, so a confirmation only goes out for
            // a renewal that has been persisted.
            await _context.SaveChangesAsync(cancellationToken);

            // Send confirmation email
            if (loan.Borrower?.Email != null)
            {
                // The enclosing null check makes the null-forgiving operators hold. Missing names
                // fall back to fixed placeholders.
                await _notificationService.SendRenewalConfirmationAsync(
                    loan.Borrower!.Email!,
                    loan.Borrower.DisplayName ?? "Member",
                    loan.Equipment?.RoadName ?? "Item",
                    loan.Equipment?.RoadNumber ?? "",
                    newDueDate,
                    loan.Organization?.Name ?? "Organization");
            }

            _logger.LogInformation("Loan {LoanId} renewed for {Days} days. New due date: {DueDate}",
                loan.Id, extensionDays, newDueDate);

            return Result<Guid>.Success(loan.Id);
        }
        catch (Exception ex)
        {
            // The exception message is passed back to the caller inside the failed Result.
            _logger.LogError(ex, "Error renewing loan {LoanId}", request.LoanId);
            return Result<Guid>.Failure($"Failed to renew loan: {ex.Message}");
        }
    }
}
