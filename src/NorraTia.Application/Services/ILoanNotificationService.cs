/*
 * Declares loan notifications: checkout, return, due and overdue messages keyed by loan id, a
 * renewal confirmation, and a daily reminder pass that reports LoanReminderMetrics.
 */
namespace NorraTia.Application.Services;

public interface ILoanNotificationService
{
    Task SendCheckoutConfirmationAsync(Guid loanId, CancellationToken cancellationToken = default);

    Task SendReturnConfirmationAsync(Guid loanId, CancellationToken cancellationToken = default);

    Task SendDueReminderAsync(Guid loanId, CancellationToken cancellationToken = default);

    Task SendOverdueNoticeAsync(Guid loanId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other senders, this takes no loan id and no cancellation token, so the caller
    /// supplies every field.
    /// </summary>
    Task SendRenewalConfirmationAsync(string email, string borrowerName, string itemName, string itemNumber, DateTime newDueDate, string organizationName);

    Task<LoanReminderMetrics> ProcessDailyRemindersAsync(CancellationToken cancellationToken = default);
}
