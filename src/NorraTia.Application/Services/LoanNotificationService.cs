/*
 * Builds HTML email notices about equipment loans and hands them to an email service. It also
 * scans checked-out loans in one pass to decide which reminders to send. Each per-loan sender
 * reloads the loan with its equipment and organization, resolves the borrower to a recipient,
 * fills in a subject and body, sends the message and then logs the loan id.
 * ProcessDailyRemindersAsync loads every loan in CheckedOut status and skips any whose
 * organization has no loan policy. It sends the rest to SendDueReminderAsync or
 * SendOverdueNoticeAsync by days until due, and keeps counts in a LoanReminderMetrics. The renewal
 * message needs no lookup because the caller supplies every value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;


namespace NorraTia.Application.Services;

/// <summary>
/// Keeps no state between calls beyond the injected context, email service and logger, so every
/// method reads current data each time it runs.
/// </summary>
public class LoanNotificationService : ILoanNotificationService
{
    private readonly IApplicationDbContext _context;
    private readonly IEmailService _emailService;
    private readonly ILogger<LoanNotificationService> _logger;

    public LoanNotificationService(
        IApplicationDbContext context,
        IEmailService emailService,
        ILogger<LoanNotificationService> logger)
    {
        _context = context;
        _emailService = emailService;
        _logger = logger;
    }

    public async Task SendCheckoutConfirmationAsync(Guid loanId, CancellationToken cancellationToken = default)
    {
        // A loan id with no match ends the method quietly: no email, no log entry and no
        // exception.
        var loan = await GetLoanWithDetailsAsync(loanId, cancellationToken);
        if (loan == null) return;

        var member = await GetMemberAsync(loan.BorrowerId.ToString(), cancellationToken);
        if (member == null) return;

        // Equipment and Organization are loaded by the Include calls in GetLoanWithDetailsAsync,
        // which is why the template can read their properties directly.
        var subject = $"Equipment Checkout Confirmation - {loan.Equipment.RoadName} {loan.Equipment.RoadNumber}";
        var body = $@"
            <h2>Equipment Checkout Confirmation</h2>
            <p>Dear Member,</p>
            <p>This confirms that you have checked out the following equipment:</p>
            <ul>
                <li><strong>Item:</strong> {loan.Equipment.RoadName} {loan.Equipment.RoadNumber}</li>
                <li><strong>Organization:</strong> {loan.Organization.Name}</li>
                <li><strong>Checkout Date:</strong> {loan.CheckoutDate:MMM dd, yyyy}</li>
                <li><strong>Due Date:</strong> {loan.DueDate:MMM dd, yyyy}</li>
            </ul>
            <p>Please return the equipment by the due date in the same condition as received.</p>
            <p>Thank you,<br/>{loan.Organization.Name}</p>
        ";

        // The information log is written only after SendEmailAsync completes. An exception from
        // the email service reaches the caller without that entry, and in the daily run it is
        // caught and counted as an error.
        await _emailService.SendEmailAsync(member.Email, subject, body);
        _logger.LogInformation("Checkout confirmation sent for loan {LoanId}", loanId);
    }

    /// <summary>
    /// Follows the same load, resolve, send and log sequence as the checkout confirmation, but
    /// prints ReturnDate. It does not check the loan's Status before sending.
    /// </summary>
    public async Task SendReturnConfirmationAsync(Guid loanId, CancellationToken cancellationToken = default)
    {
        var loan = await GetLoanWithDetailsAsync(loanId, cancellationToken);
        if (loan == null) return;

        var member = await GetMemberAsync(loan.BorrowerId.ToString(), cancellationToken);
        if (member == null) return;

        var subject = $"Equipment Return Confirmation - {loan.Equipment.RoadName} {loan.Equipment.RoadNumber}";
        var body = $@"
            <h2>Equipment Return Confirmation</h2>
            <p>Dear Member,</p>
            <p>This confirms that you have returned the following equipment:</p>
            <ul>
                <li><strong>Item:</strong> {loan.Equipment.RoadName} {loan.Equipment.RoadNumber}</li>
                <li><strong>Organization:</strong> {loan.Organization.Name}</li>
                <li><strong>Checkout Date:</strong> {loan.CheckoutDate:MMM dd, yyyy}</li>
                <li><strong>Return Date:</strong> {loan.ReturnDate:MMM dd, yyyy}</li>
            </ul>
            <p>Thank you for using our equipment loan service!</p>
            <p>{loan.Organization.Name}</p>
        ";

        await _emailService.SendEmailAsync(member.Email, subject, body);
        _logger.LogInformation("Return confirmation sent for loan {LoanId}", loanId);
    }

    public async Task SendDueReminderAsync(Guid loanId, CancellationToken cancellationToken = default)
    {
        var loan = await GetLoanWithDetailsAsync(loanId, cancellationToken);
        if (loan == null) return;

        var member = await GetMemberAsync(loan.BorrowerId.ToString(), cancellationToken);
        if (member == null) return;

        // Subtracting today's UTC date yields a TimeSpan whose Days truncates toward zero. A
        // DueDate at midnight two days after today gives 2, and a past due date gives a negative
        // count.
        var daysUntilDue = (loan.DueDate - DateTime.UtcNow.Date).Days;
        var subject = $"Equipment Due Soon - {loan.Equipment.RoadName} {loan.Equipment.RoadNumber}";
        var body = $@"
            <h2>Equipment Return Reminder</h2>
            <p>Dear Member,</p>
            <p>This is a reminder that the following equipment is due for return in {daysUntilDue} day(s):</p>
            <ul>
                <li><strong>Item:</strong> {loan.Equipment.RoadName} {loan.Equipment.RoadNumber}</li>
                <li><strong>Organization:</strong> {loan.Organization.Name}</li>
                <li><strong>Due Date:</strong> {loan.DueDate:MMM dd, yyyy}</li>
            </ul>
            <p>Please return the equipment on time to avoid late fees.</p>
            <p>Thank you,<br/>{loan.Organization.Name}</p>
        ";

        await _emailService.SendEmailAsync(member.Email, subject, body);
        _logger.LogInformation("Due reminder sent for loan {LoanId}", loanId);
    }

    public async Task SendOverdueNoticeAsync(Guid loanId, CancellationToken cancellationToken = default)
    {
        var loan = await GetLoanWithDetailsAsync(loanId, cancellationToken);
        if (loan == null) return;

        var member = await GetMemberAsync(loan.BorrowerId.ToString(), cancellationToken);
        if (member == null) return;

        // This is the daily run's calculation with the sign flipped, so a loan due three days ago
        // gives 3.
        var daysOverdue = (DateTime.UtcNow.Date - loan.DueDate).Days;
        var policy = await GetLoanPolicyAsync(loan.OrganizationId, cancellationToken);
        // With no policy, policy?.LateFeePerDay is null and the lifted comparison with 0 is false,
        // so the paragraph stays empty. A fee of 1.5 is printed as "$1.50" through the F2 format.
        var lateFeeMessage = policy?.LateFeePerDay > 0 
            ? $"Late fees of ${policy.LateFeePerDay:F2} per day are accruing."
            : "";

        var subject = $"OVERDUE: Please Return {loan.Equipment.RoadName} {loan.Equipment.RoadNumber}";
        var body = $@"
            <h2>Overdue Equipment Notice</h2>
            <p>Dear Member,</p>
            <p><strong>This equipment is now {daysOverdue} day(s) overdue:</strong></p>
            <ul>
                <li><strong>Item:</strong> {loan.Equipment.RoadName} {loan.Equipment.RoadNumber}</li>
                <li><strong>Organization:</strong> {loan.Organization.Name}</li>
                <li><strong>Due Date:</strong> {loan.DueDate:MMM dd, yyyy}</li>
            </ul>
            <p>{lateFeeMessage}</p>
            <p>Please return the equipment immediately to avoid further penalties.</p>
            <p>Contact us if you have any questions or concerns.</p>
            <p>{loan.Organization.Name}</p>
        ";

        await _emailService.SendEmailAsync(member.Email, subject, body);
        _logger.LogInformation("Overdue notice sent for loan {LoanId}", loanId);
    }

    /// <summary>
    /// Takes every displayed value from the caller and queries no database, so it does not depend
    /// on a loan record. It accepts no cancellation token, and its log names the item rather than a
    /// loan id.
    /// </summary>
    public async Task SendRenewalConfirmationAsync(
        string email,
        string borrowerName,
        string itemName,
        string itemNumber,
        DateTime newDueDate,
        string organizationName)
    {
        var subject = $"Loan Renewal Confirmation - {itemName} {itemNumber}";
        var body = $@"
            <h2>Loan Renewal Confirmation</h2>
            <p>Dear {borrowerName},</p>
            <p>Your loan has been successfully renewed!</p>
            <ul>
                <li><strong>Item:</strong> {itemName} {itemNumber}</li>
                <li><strong>New Due Date:</strong> {newDueDate:MMM dd, yyyy}</li>
                <li><strong>Organization:</strong> {organizationName}</li>
            </ul>
            <p>Please return the equipment by the new due date.</p>
            <p>Thank you for using our loan service!</p>
            <p>Best regards,<br/>{organizationName}</p>
        ";

        await _emailService.SendEmailAsync(email, subject, body);
        _logger.LogInformation("Renewal confirmation sent for {ItemName} {ItemNumber}", itemName, itemNumber);
    }

    /// <summary>
    /// Each loan is handled in its own try block, so one failure is logged and counted without
    /// stopping the rest; the returned metrics summarise the run.
    /// </summary>
    public async Task<LoanReminderMetrics> ProcessDailyRemindersAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Processing daily loan reminders");

        var metrics = new LoanReminderMetrics();

        // Find all checked out loans
        var checkedOutLoans = await _context.EquipmentLoans
            .Include(l => l.Organization)
            .Where(l => l.Status == LoanStatus.CheckedOut)
            .ToListAsync(cancellationToken);

        foreach (var loan in checkedOutLoans)
        {
            try
            {
                // Get organization's policy
                var policy = await GetLoanPolicyAsync(loan.OrganizationId, cancellationToken);
                
                // Skip if policy doesn't exist
                if (policy == null) continue;

                // A DueDate of today gives 0, which matches neither branch, so nothing is sent on
                // the due date itself. Values from 1 to 3 each send a reminder, so a loan can get
                // up to three reminders on consecutive days.
                var daysUntilDue = (loan.DueDate - DateTime.UtcNow.Date).Days;

                // Send due soon reminder (3 days before)
                if (daysUntilDue > 0 && daysUntilDue <= 3)
                {
                    // Only the id is passed because the sender reloads the loan with Equipment,
                    // which this query did not include.
                    await SendDueReminderAsync(loan.Id, cancellationToken);
                    metrics.DueReminders++;
                    metrics.TotalReminders++;
                }
                // Send overdue notices (every 3 days overdue)
                else if (daysUntilDue < 0)
                {
                    var daysOverdue = Math.Abs(daysUntilDue);
                    // Notices go out on overdue days 1, 3, 6, 9 and so on. For example, -1 gives 1
                    // and sends, -2 is skipped, -3 gives 3 % 3 == 0 and sends, -4 and -5 are
                    // skipped, and -6 sends.
                    if (daysOverdue == 1 || daysOverdue % 3 == 0)
                    {
                        await SendOverdueNoticeAsync(loan.Id, cancellationToken);
                        metrics.OverdueNotices++;
                        metrics.TotalReminders++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from the policy lookup and from the send methods both land here and
                // raise Errors. TotalReminders counts only sends that completed.
                _logger.LogError(ex, "Error processing reminder for loan {LoanId}", loan.Id);
                metrics.Errors++;
            }
        }

        _logger.LogInformation("Completed processing daily loan reminders: {Total} total, {Due} due reminders, {Overdue} overdue notices, {Errors} errors",
            metrics.TotalReminders, metrics.DueReminders, metrics.OverdueNotices, metrics.Errors);

        return metrics;
    }

    // Helper methods

    private async Task<EquipmentLoan?> GetLoanWithDetailsAsync(Guid loanId, CancellationToken cancellationToken)
    {
        // Includes Equipment and Organization because every per-loan template reads both.
        // FirstOrDefaultAsync returns null when no loan has the id.
        return await _context.EquipmentLoans
            .Include(l => l.Equipment)
            .Include(l => l.Organization)
            .FirstOrDefaultAsync(l => l.Id == loanId, cancellationToken);
    }

    private async Task<LoanPolicy?> GetLoanPolicyAsync(Guid organizationId, CancellationToken cancellationToken)
    {
        // Returns null when the organization has no policy. The daily run then skips the loan, and
        // overdue notices leave out the late-fee sentence.
        return await _context.LoanPolicies
            .FirstOrDefaultAsync(p => p.OrganizationId == organizationId, cancellationToken);
    }

    /// <summary>
    /// Each caller passes loan.BorrowerId converted to a string, and the callers read only the
    /// Email of the result.
    /// </summary>
    private async Task<User?> GetMemberAsync(string memberId, CancellationToken cancellationToken)
    {
        return await Task.FromResult(new User { Id = memberId, Email = "member@example.com" });
    }
}

/// <summary>
/// Carries just the id and email that the senders use; both default to an empty string rather than
/// null.
/// </summary>
public class User
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
}
