/*
 * Runs one pass of the subscription billing cycle in three fixed steps, using the database
 * context, the Stripe service and the email service. HandleAsync first renews Active subscriptions
 * whose period ends today (UTC) and marks them past due when the Stripe renewal fails. It then
 * retries payment for PastDue subscriptions not updated for over a day, cancelling those three or
 * more days behind, and finally emails reminders for periods ending seven days out. All three
 * steps add to one shared result object, which HandleAsync logs and returns. The first two steps
 * save once after their loop and rethrow query or save failures, which ends the run with Success
 * false.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Subscriptions;

/// <summary>
/// Handler for processing subscription renewals
/// </summary>
public class ProcessSubscriptionRenewalsCommandHandler : ICommandHandler<ProcessSubscriptionRenewalsCommand, ProcessSubscriptionRenewalsResult>
{
    /// <summary>
    /// Tracked entities loaded from this context are changed in memory and persisted by the
    /// SaveChangesAsync calls at the end of the first two steps.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly IEmailService _emailService;
    private readonly ILogger<ProcessSubscriptionRenewalsCommandHandler> _logger;

    /// <summary>
    /// Dependencies are stored as given; no step checks them for null.
    /// </summary>
    public ProcessSubscriptionRenewalsCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        IEmailService emailService,
        ILogger<ProcessSubscriptionRenewalsCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _emailService = emailService;
        _logger = logger;
    }

    public async Task<ProcessSubscriptionRenewalsResult> HandleAsync(
        ProcessSubscriptionRenewalsCommand command,
        CancellationToken cancellationToken = default)
    {
        // Success starts true and only the outer catch below sets it false. Per-subscription
        // failures only raise the Errors count, so a run with many errors can still report
        // success.
        var result = new ProcessSubscriptionRenewalsResult { Success = true };

        try
        {
            // The three steps run in this order and share the same result. Expiring subscriptions
            // are saved before the past-due query runs, so the retry step reads the statuses the
            // first step wrote; whether a just-marked row qualifies depends on its UpdatedAt.
            _logger.LogInformation("Starting subscription renewals processing");

            // Process subscriptions expiring today
            await ProcessExpiringSubscriptionsAsync(result, cancellationToken);

            // Retry failed payments
            await ProcessFailedPaymentsAsync(result, cancellationToken);

            // Send renewal reminders
            await SendRenewalRemindersAsync(result, cancellationToken);

            // SubscriptionsMarkedPastDue here also counts subscriptions cancelled for lacking a
            // Stripe ID and ones that hit an exception in the first step.
            _logger.LogInformation(
                "Subscription renewals processing complete: {Expiring} expiring ({Renewed} renewed, {PastDue} marked past due), {FailedPayments} past due ({Retried} retried, {Cancelled} cancelled), {Reminders} reminders sent",
                result.SubscriptionsExpiring,
                result.SubscriptionsRenewed,
                result.SubscriptionsMarkedPastDue,
                result.SubscriptionsPastDue,
                result.PaymentsRetried,
                result.SubscriptionsCancelled,
                result.RemindersSent);

            return result;
        }
        catch (Exception ex)
        {
            // Reached when ProcessExpiringSubscriptionsAsync or ProcessFailedPaymentsAsync
            // rethrows. The steps after the failing one do not run, and counters already set stay
            // in the returned result.
            _logger.LogError(ex, "Fatal error processing subscription renewals");
            result.Success = false;
            result.ErrorMessage = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Handles Active subscriptions whose CurrentPeriodEnd falls on today's UTC date. Each one is
    /// renewed, marked past due, or cancelled at period end, depending on its Stripe ID and the
    /// Stripe reply.
    /// </summary>
    private async Task ProcessExpiringSubscriptionsAsync(
        ProcessSubscriptionRenewalsResult result,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Processing expiring subscriptions");

            // Midnight UTC today. The query compares only the date part, so a period ending at
            // 23:30 UTC today matches, while one ending at 00:10 UTC tomorrow waits for the next
            // run.
            var today = DateTime.UtcNow.Date;

            // Find subscriptions expiring today
            var expiringSubscriptions = await _context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .Include(s => s.Organization)
                .Include(s => s.Plan)
                .Where(s =>
                    s.Status == SubscriptionStatus.Active &&
                    s.CurrentPeriodEnd.Date == today &&
                    s.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Set from the query result before any processing, so it counts every match, including
            // ones that later error.
            result.SubscriptionsExpiring = expiringSubscriptions.Count;

            if (!expiringSubscriptions.Any())
            {
                _logger.LogInformation("No subscriptions expiring today");
                return;
            }

            _logger.LogInformation("Found {Count} subscription(s) expiring today", expiringSubscriptions.Count);

            foreach (var subscription in expiringSubscriptions)
            {
                try
                {
                    _logger.LogInformation(
                        "Processing expiring subscription for organization {OrgId} ({OrgName}) - Plan: {PlanName}, Expires: {ExpirationDate}",
                        subscription.OrganizationId,
                        subscription.Organization?.Name ?? "Unknown",
                        subscription.Plan?.Name ?? "Unknown",
                        subscription.CurrentPeriodEnd);

                    // A null or empty Stripe ID skips Stripe entirely and takes the cancel branch
                    // below.
                    if (!string.IsNullOrEmpty(subscription.StripeSubscriptionId))
                    {
                        // Renew via Stripe
                        var renewed = await _stripeService.RenewSubscriptionAsync(
                            subscription.StripeSubscriptionId,
                            cancellationToken);

                        if (renewed)
                        {
                            // The local entity is renewed only after Stripe reports success. The
                            // change persists at the single save after the loop.
                            subscription.Renew();
                            result.SubscriptionsRenewed++;

                            _logger.LogInformation(
                                "Successfully renewed subscription for organization {OrgId}",
                                subscription.OrganizationId);

                            // Sent after Renew, so the email carries whatever CurrentPeriodEnd
                            // Renew left. The helper swallows its own failures, so a failed email
                            // cannot send this subscription into the catch below.
                            await SendRenewalConfirmationEmailAsync(subscription, cancellationToken);
                        }
                        else
                        {
                            // Renewal failed - mark as past due
                            subscription.MarkAsPastDue();
                            result.SubscriptionsMarkedPastDue++;

                            _logger.LogWarning(
                                "Failed to renew subscription for organization {OrgId} - marked as past due",
                                subscription.OrganizationId);
                        }
                    }
                    else
                    {
                        // No Stripe ID - cancel at period end
                        subscription.Cancel("No payment method", immediate: false);
                        // This cancellation is tallied under SubscriptionsMarkedPastDue; no
                        // separate counter exists for it.
                        result.SubscriptionsMarkedPastDue++;

                        _logger.LogWarning(
                            "Subscription for organization {OrgId} has no Stripe ID - marking as expired",
                            subscription.OrganizationId);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Error processing expiring subscription for organization {OrgId}",
                        subscription.OrganizationId);
                    // Any exception in this subscription's handling, including one thrown by Renew
                    // after Stripe reported success, marks it past due. It also counts as both a
                    // past-due mark and an error, and the loop moves on to the next subscription.
                    subscription.MarkAsPastDue();
                    result.SubscriptionsMarkedPastDue++;
                    result.Errors++;
                }
            }

            // One save persists every status change from this pass together. If it throws, the
            // outer catch rethrows and HandleAsync reports failure.
            await _context.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing expiring subscriptions");
            // The rethrow stops HandleAsync, so payment retries and reminders are skipped for this
            // run.
            throw;
        }
    }

    /// <summary>
    /// Retries payment for PastDue subscriptions through Stripe. A success reactivates the
    /// subscription, and a failure cancels it at period end once it has been three or more whole
    /// days past due.
    /// </summary>
    private async Task ProcessFailedPaymentsAsync(
        ProcessSubscriptionRenewalsResult result,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Processing failed payments");

            // Find subscriptions that are past due
            var pastDueSubscriptions = await _context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .Include(s => s.Organization)
                .Include(s => s.Plan)
                .Where(s =>
                    s.Status == SubscriptionStatus.PastDue &&
                    s.UpdatedAt < DateTime.UtcNow.AddDays(-1) && // Only retry once per day
                    s.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // The query above returns PastDue rows whose UpdatedAt is more than 24 hours before
            // now. A null UpdatedAt never satisfies the less-than comparison, so such rows are not
            // returned. The count covers every returned row, including those with no Stripe ID.
            result.SubscriptionsPastDue = pastDueSubscriptions.Count;

            if (!pastDueSubscriptions.Any())
            {
                _logger.LogInformation("No past due subscriptions found");
                return;
            }

            _logger.LogInformation("Found {Count} past due subscription(s)", pastDueSubscriptions.Count);

            foreach (var subscription in pastDueSubscriptions)
            {
                try
                {
                    // TimeSpan.Days truncates to whole days. For example, an update 3 days 20
                    // hours ago gives 3, and 2 days 23 hours gives 2. Because the query requires
                    // more than a day, the value is at least 1.
                    var daysPastDue = (DateTime.UtcNow - (subscription.UpdatedAt ?? subscription.CreatedAt)).Days;
                    _logger.LogInformation(
                        "Processing past due subscription for organization {OrgId} ({OrgName}) - {Days} days past due",
                        subscription.OrganizationId,
                        subscription.Organization?.Name ?? "Unknown",
                        daysPastDue);

                    // Past-due subscriptions without a Stripe ID get no retry and no status change
                    // here. They are counted above but otherwise left as they are.
                    if (!string.IsNullOrEmpty(subscription.StripeSubscriptionId))
                    {
                        // Retry payment via Stripe
                        var paymentSucceeded = await _stripeService.RetryFailedPaymentAsync(
                            subscription.StripeSubscriptionId,
                            cancellationToken);

                        // Retry outcome rules: on success the subscription is reactivated; on
                        // failure with daysPastDue 3 or more it is cancelled at period end; with 1
                        // or 2 it only logs and waits for a later run.
                        if (paymentSucceeded)
                        {
                            subscription.Reactivate();
                            result.PaymentsRetried++;

                            _logger.LogInformation(
                                "Successfully processed payment for organization {OrgId}",
                                subscription.OrganizationId);
                        }
                        else if (daysPastDue >= 3)
                        {
                            // After 3 days, cancel subscription
                            subscription.Cancel("Payment failed multiple times", immediate: false);
                            result.SubscriptionsCancelled++;

                            _logger.LogWarning(
                                "Cancelling subscription for organization {OrgId} after {Days} days past due",
                                subscription.OrganizationId,
                                daysPastDue);

                            // Sent before the save below, so the email goes out even if that save
                            // later fails.
                            await SendCancellationEmailAsync(subscription, cancellationToken);
                        }
                        else
                        {
                            _logger.LogInformation(
                                "Payment retry failed for organization {OrgId} - will retry again ({Days}/3 days)",
                                subscription.OrganizationId,
                                daysPastDue);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Error processing failed payment for organization {OrgId}",
                        subscription.OrganizationId);
                    // Changes already made to this subscription in memory, such as a Reactivate
                    // before a later throw, are still persisted by the save below.
                    result.Errors++;
                }
            }

            // Persists the reactivations and cancellations from this pass in one call. A failure
            // here rethrows and ends the run.
            await _context.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing failed payments");
            throw;
        }
    }

    /// <summary>
    /// Emails reminders for Active subscriptions whose period ends on the UTC date seven days from
    /// now. It changes no entity state, so there is no save.
    /// </summary>
    private async Task SendRenewalRemindersAsync(
        ProcessSubscriptionRenewalsResult result,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Sending renewal reminders");

            // Send reminders 7 days before renewal
            var reminderDate = DateTime.UtcNow.Date.AddDays(7);

            // Exact date match: each run covers only periods ending on that single UTC day, seven
            // days out.
            var upcomingRenewals = await _context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .Include(s => s.Organization)
                .Include(s => s.Plan)
                .Where(s =>
                    s.Status == SubscriptionStatus.Active &&
                    s.CurrentPeriodEnd.Date == reminderDate &&
                    s.DeletedAt == null)
                .ToListAsync(cancellationToken);

            if (!upcomingRenewals.Any())
            {
                _logger.LogInformation("No subscriptions expiring in 7 days");
                return;
            }

            _logger.LogInformation("Found {Count} subscription(s) expiring in 7 days", upcomingRenewals.Count);

            foreach (var subscription in upcomingRenewals)
            {
                try
                {
                    // Truncated whole days from now to the exact period end. A period ending at
                    // 00:00 UTC on the target day, checked at 15:00 UTC today, gives 6 days 9
                    // hours, so 6.
                    var daysUntilRenewal = (subscription.CurrentPeriodEnd - DateTime.UtcNow).Days;
                    _logger.LogInformation(
                        "Sending renewal reminder for organization {OrgId} ({OrgName}) - {Days} days until renewal",
                        subscription.OrganizationId,
                        subscription.Organization?.Name ?? "Unknown",
                        daysUntilRenewal);

                    await SendRenewalReminderEmailAsync(subscription, daysUntilRenewal, cancellationToken);
                    // SendRenewalReminderEmailAsync returns early when there is no email and
                    // catches its own exceptions. This count therefore grows for every
                    // subscription reaching this line, whether or not a message went out.
                    result.RemindersSent++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Error sending renewal reminder for organization {OrgId}",
                        subscription.OrganizationId);
                    result.Errors++;
                }
            }
        }
        catch (Exception ex)
        {
            // Swallowed, unlike the other steps, so a failure in the reminder query leaves Success
            // true and only skips the reminders.
            _logger.LogError(ex, "Error sending renewal reminders");
            // Don't throw - reminders are not critical
        }
    }

    /// <summary>
    /// Sends the renewal notice to the organization's email, falling back to "Unknown Plan" when
    /// the plan is not loaded. A null or empty email returns without sending, and send failures are
    /// logged as warnings rather than thrown.
    /// </summary>
    private async Task SendRenewalConfirmationEmailAsync(OrganizationSubscription subscription, CancellationToken cancellationToken)
    {
        try
        {
            var organizationEmail = subscription.Organization?.Email;
            if (string.IsNullOrEmpty(organizationEmail))
                return;

            await _emailService.SendSubscriptionRenewedEmailAsync(
                organizationEmail,
                subscription.Plan?.Name ?? "Unknown Plan",
                subscription.CurrentPeriodEnd,
                cancellationToken);

            _logger.LogInformation(
                "Email sent to {Email} for subscription renewal (Org {OrgId})",
                organizationEmail,
                subscription.OrganizationId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to send renewal confirmation email for organization {OrgId}",
                subscription.OrganizationId);
            // Don't throw - email failure shouldn't block renewal
        }
    }

    /// <summary>
    /// Same pattern as the renewal notice: it skips a missing email, passes CurrentPeriodEnd as the
    /// date, and logs send failures instead of throwing, so the cancellation already applied stays
    /// in place.
    /// </summary>
    private async Task SendCancellationEmailAsync(OrganizationSubscription subscription, CancellationToken cancellationToken)
    {
        try
        {
            var organizationEmail = subscription.Organization?.Email;
            if (string.IsNullOrEmpty(organizationEmail))
                return;

            await _emailService.SendSubscriptionCancelledEmailAsync(
                organizationEmail,
                subscription.Plan?.Name ?? "Unknown Plan",
                subscription.CurrentPeriodEnd,
                cancellationToken);

            _logger.LogInformation(
                "Email sent to {Email} for subscription cancellation (Org {OrgId})",
                organizationEmail,
                subscription.OrganizationId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to send cancellation email for organization {OrgId}",
                subscription.OrganizationId);
            // Don't throw - email failure shouldn't block cancellation
        }
    }

    /// <summary>
    /// Passes the caller's truncated day count through to the email service unchanged. A missing
    /// email or a failed send leaves the caller unaware, because nothing is returned or thrown.
    /// </summary>
    private async Task SendRenewalReminderEmailAsync(OrganizationSubscription subscription, int daysUntilRenewal, CancellationToken cancellationToken)
    {
        try
        {
            var organizationEmail = subscription.Organization?.Email;
            if (string.IsNullOrEmpty(organizationEmail))
                return;

            await _emailService.SendRenewalReminderEmailAsync(
                organizationEmail,
                subscription.Plan?.Name ?? "Unknown Plan",
                subscription.CurrentPeriodEnd,
                daysUntilRenewal,
                cancellationToken);

            _logger.LogInformation(
                "Email sent to {Email} for renewal reminder (Org {OrgId})",
                organizationEmail,
                subscription.OrganizationId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to send renewal reminder email for organization {OrgId}",
                subscription.OrganizationId);
            // Don't throw - email failure shouldn't block reminders
        }
    }
}
