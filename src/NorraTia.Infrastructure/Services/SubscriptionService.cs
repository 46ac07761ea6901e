/*
 * Keeps an organization's local subscription records in step with Stripe and answers plan-limit
 * questions from them. Reads start at GetActiveSubscriptionAsync, which the cancel, update and
 * feature methods call first. The limit checks turn that subscription's plan into a
 * SubscriptionPlanFeatures object and then count stored rows in the tenant database. Stripe
 * webhooks enter at ProcessStripeWebhookAsync, which verifies the signature and then dispatches by
 * event type to private handlers that create or update subscriptions, gift records, user accounts
 * and home organizations. All writes share one TenantDbContext: handlers stage entities and commit
 * them with SaveChangesAsync before sending any email.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using Stripe;
using BillingInterval = NorraTia.Domain.Entities.BillingInterval;
using Stripe.Checkout;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for managing NorraTia SaaS subscriptions and Stripe integration.
/// </summary>
public class SubscriptionService : ISubscriptionService
{
    /// <summary>
    /// Shared unit of work for every read and write here; handlers add or modify tracked entities
    /// and rely on a later SaveChangesAsync on this same context to commit them.
    /// </summary>
    private readonly TenantDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<SubscriptionService> _logger;
    /// <summary>
    /// Read only for the Stripe:WebhookSecret key when webhook signatures are verified.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Turns the item limit and the per-item photo limit into a storage limit for GetUsageAsync.
    /// </summary>
    private readonly IPlanLimitResolver _planLimitResolver;
    /// <summary>
    /// Used only to alert a billing admin when an invoice payment fails.
    /// </summary>
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Finds users by email, creates founding-member accounts and issues the password-reset token
    /// that gives those accounts their first sign-in.
    /// </summary>
    private readonly Microsoft.AspNetCore.Identity.UserManager<NorraTia.Domain.Identity.ApplicationUser> _userManager;
    /// <summary>
    /// Sends the subscription confirmation, password setup and gift emails; each call site catches
    /// its own failures.
    /// </summary>
    private readonly IEmailService _emailService;
    /// <summary>
    /// Supplies the base URL for the dashboard link and builds the password-reset and
    /// gift-redemption URLs placed in emails.
    /// </summary>
    private readonly IAppLinkBuilder _linkBuilder;

    /// <summary>
    /// Only stores the injected dependencies; nothing is called or checked during construction.
    /// </summary>
    public SubscriptionService(
        TenantDbContext context,
        IStripeService stripeService,
        ILogger<SubscriptionService> logger,
        IConfiguration configuration,
        IPlanLimitResolver planLimitResolver,
        INotificationService notificationService,
        Microsoft.AspNetCore.Identity.UserManager<NorraTia.Domain.Identity.ApplicationUser> userManager,
        IEmailService emailService,
        IAppLinkBuilder linkBuilder)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
        _configuration = configuration;
        _planLimitResolver = planLimitResolver;
        _notificationService = notificationService;
        _emailService = emailService;
        _userManager = userManager;
        _linkBuilder = linkBuilder;
    }

    /// <summary>
    /// Returns the newest subscription whose status is Active or Trialing and whose current period
    /// has not ended, with its Plan loaded, or null when none qualifies. IgnoreQueryFilters
    /// bypasses the context's global filters, so the soft-delete test is written out as DeletedAt
    /// == null. When several rows qualify, ordering by CreatedAt descending picks the latest one,
    /// for example a plan created after an older one that is still inside its period.
    /// </summary>
    public async Task<OrganizationSubscription?> GetActiveSubscriptionAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        // Taken once so the query and the debug log compare against the same instant.
        var now = DateTime.UtcNow;
        
        // First try to find an active or trialing, non-expired subscription
        var subscription = await _context.OrganizationSubscriptions
            .IgnoreQueryFilters()
            .Include(s => s.Plan)
            .Where(s => s.OrganizationId == organizationId &&
                       s.DeletedAt == null &&
                       (s.Status == SubscriptionStatus.Active || s.Status == SubscriptionStatus.Trialing) &&
                       s.CurrentPeriodEnd > now)
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // If no active subscription found, check for any subscription (including expired) for debugging
        if (subscription == null)
        {
            // This second query runs only on a miss and does not change the result; it lists every
            // non-deleted subscription of the organization for the debug log.
            var anySubscriptions = await _context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .Include(s => s.Plan)
                .Where(s => s.OrganizationId == organizationId && s.DeletedAt == null)
                .OrderByDescending(s => s.CreatedAt)
                .ToListAsync(cancellationToken);

            // Each row's plan, status and period end are logged beside the current time, which
            // shows whether a row failed on status or on an ended period.
            if (anySubscriptions.Count > 0)
            {
                foreach (var sub in anySubscriptions)
                {
                    _logger.LogDebug("Subscription query debug for org {OrgId}: Plan={Plan}, Status={Status}, PeriodEnd={PeriodEnd}, Now={Now}",
                        organizationId,
                        sub.Plan?.Name ?? "Unknown",
                        sub.Status,
                        sub.CurrentPeriodEnd,
                        now);
                }
            }
            else
            {
                _logger.LogDebug("No subscriptions found at all for organization {OrgId}", organizationId);
            }
        }

        // Callers treat null as the free tier (GetPlanFeaturesAsync) or as nothing to act on
        // (cancel and update return false).
        return subscription;
    }

    /// <summary>
    /// Replaces the organization's Active subscriptions with a new one for planId, tied to the
    /// given Stripe subscription id. An unknown plan throws InvalidOperationException before any
    /// row is touched. The old rows are cancelled in memory and committed by the same
    /// SaveChangesAsync call that inserts the new row.
    /// </summary>
    public async Task<OrganizationSubscription> CreateSubscriptionAsync(
        Guid organizationId,
        Guid planId,
        string stripeSubscriptionId,
        DateTime expiresAt,
        CancellationToken cancellationToken = default)
    {
        // Looked up first so that a bad planId throws before any existing subscription is
        // cancelled.
        var plan = await _context.SubscriptionPlans.FirstOrDefaultAsync(p => p.Id == planId, cancellationToken);
        if (plan == null)
        {
            throw new InvalidOperationException($"Plan {planId} not found");
        }

        // Cancel any existing active subscription
        var existing = await _context.OrganizationSubscriptions
            .Where(s => s.OrganizationId == organizationId && s.Status == SubscriptionStatus.Active)
            .ToListAsync(cancellationToken);

        // Only rows with status Active are matched; Trialing or PastDue rows of the same
        // organization are left as they are.
        foreach (var sub in existing)
        {
            sub.Cancel();
            _logger.LogInformation("Cancelled existing subscription {SubscriptionId} for organization {OrganizationId}", sub.Id, organizationId);
        }

        // Determine billing interval from Stripe subscription
        var billingInterval = await DetermineBillingIntervalAsync(stripeSubscriptionId, plan, cancellationToken);
        
        var subscription = OrganizationSubscription.Create(
            organizationId,
            planId,
            billingInterval,
            planType: plan.PlanType);

        // The webhook handlers later use this Stripe id to find this row again.
        subscription.UpdateStripeSubscriptionId(stripeSubscriptionId);
        
        _context.OrganizationSubscriptions.Add(subscription);
        // Commits the cancellations and the new row together.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Created subscription {SubscriptionId} for organization {OrganizationId} with plan {PlanName}", 
            subscription.Id, organizationId, plan.Name);

        return subscription;
    }

    /// <summary>
    /// Cancels the organization's current subscription in Stripe, when it has a Stripe id, and then
    /// in the local record. Returns false without changing anything when no active subscription is
    /// found. Also returns false when Stripe or the save throws; the exception is logged, not
    /// rethrown.
    /// </summary>
    public async Task<bool> CancelSubscriptionAsync(
        Guid organizationId,
        bool immediately = false,
        CancellationToken cancellationToken = default)
    {
        var subscription = await GetActiveSubscriptionAsync(organizationId, cancellationToken);
        // GetActiveSubscriptionAsync counts a subscription as current only while it is Active or
        // Trialing and its period has not ended, so a row whose period has ended cannot be
        // cancelled here.
        if (subscription == null)
        {
            _logger.LogWarning("No active subscription found for organization {OrganizationId}", organizationId);
            return false;
        }

        try
        {
            // Cancel in Stripe if we have a Stripe subscription ID
            if (!string.IsNullOrEmpty(subscription.StripeSubscriptionId))
            {
                var service = new Stripe.SubscriptionService();
                // With immediately=true Stripe is asked to invoice now without proration. With
                // immediately=false it prorates and does not invoice now.
                var options = new SubscriptionCancelOptions
                {
                    InvoiceNow = immediately,
                    Prorate = !immediately
                };
                
                // Stripe is called before the local change, so a Stripe error reaches the catch
                // while the local row is still uncancelled.
                await service.CancelAsync(subscription.StripeSubscriptionId, options, cancellationToken: cancellationToken);
            }

            // Update local subscription
            if (immediately)
            {
                subscription.Cancel();
            }
            else
            {
                subscription.Cancel();
            }

            // Persists the Cancel made on the tracked entity.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Cancelled subscription {SubscriptionId} for organization {OrganizationId}", 
                subscription.Id, organizationId);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelling subscription for organization {OrganizationId}", organizationId);
            return false;
        }
    }

    /// <summary>
    /// Moves the current subscription to another plan, first in Stripe and then locally. No active
    /// subscription returns false. An unknown newPlanId throws InvalidOperationException, because
    /// that check sits outside the try. A Stripe or save failure is logged and returns false.
    /// </summary>
    public async Task<bool> UpdateSubscriptionAsync(
        Guid organizationId,
        Guid newPlanId,
        CancellationToken cancellationToken = default)
    {
        var subscription = await GetActiveSubscriptionAsync(organizationId, cancellationToken);
        if (subscription == null)
        {
            _logger.LogWarning("No active subscription found for organization {OrganizationId}", organizationId);
            return false;
        }

        // Loaded only after an active subscription was found, so the plan check never runs for an
        // organization without one.
        var newPlan = await _context.SubscriptionPlans.FirstOrDefaultAsync(p => p.Id == newPlanId, cancellationToken);
        if (newPlan == null)
        {
            throw new InvalidOperationException($"Plan {newPlanId} not found");
        }

        try
        {
            // Update in Stripe if we have a Stripe subscription ID
            if (!string.IsNullOrEmpty(subscription.StripeSubscriptionId))
            {
                var service = new Stripe.SubscriptionService();
                // Sends the new item price and asks Stripe to create proration items for the part
                // of the period already used.
                var options = new SubscriptionUpdateOptions
                {
                    Items = new List<SubscriptionItemOptions>
                    {
                        new SubscriptionItemOptions
                        {
                            Price = newPlan.StripeMonthlyPriceId
                        }
                    },
                    ProrationBehavior = "create_prorations"
                };
                
                await service.UpdateAsync(subscription.StripeSubscriptionId, options, cancellationToken: cancellationToken);
            }

            // Update local subscription
            subscription.ChangePlan(newPlanId);
            // The local plan change is saved only after the Stripe update returned without error.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Updated subscription {SubscriptionId} for organization {OrganizationId} to plan {PlanName}", 
                subscription.Id, organizationId, newPlan.Name);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating subscription for organization {OrganizationId}", organizationId);
            return false;
        }
    }

    /// <summary>
    /// Maps the active subscription's plan into the flat SubscriptionPlanFeatures that the limit
    /// checks use. With no active subscription, or with a Plan that did not load, a fixed free-tier
    /// set is returned: 100 items, int.MaxValue photos per item, 25 vision analyses a month, 1
    /// layout, and marketplace access only.
    /// </summary>
    public async Task<SubscriptionPlanFeatures> GetPlanFeaturesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var subscription = await GetActiveSubscriptionAsync(organizationId, cancellationToken);
        if (subscription?.Plan == null)
        {
            // Return free plan features
            return new SubscriptionPlanFeatures
            {
                MaxInventoryItems = 100,
                MaxPhotosPerItem = int.MaxValue,
                VisionAnalysisPerMonth = 25,
                MaxLayouts = 1,
                HasMarketplaceAccess = true,
                HasValuationsAccess = false,
                CanAccessReports = false,
                HasApiAccess = false,
                CanExportData = false,
                HasPrioritySupport = false,
                HasBulkImport = false,
                HasBulkExport = false,
                HasCustomBranding = false
            };
        }

        // From here both subscription and its Plan are known to be non-null.
        var features = subscription.Plan.Features;

        // CanExportData and HasBulkExport both come from BulkExportEnabled. Marketplace access is
        // true for any level other than None.
        return new SubscriptionPlanFeatures
        {
            MaxInventoryItems = features.MaxInventoryItems,
            MaxPhotosPerItem = features.MaxPhotosPerItem,
            VisionAnalysisPerMonth = features.MaxAiAnalysesPerMonth,
            MaxLayouts = -1, // Unlimited custom layouts across all plans
            HasMarketplaceAccess = features.MarketplaceAccess != Domain.ValueObjects.MarketplaceAccessLevel.None,
            HasValuationsAccess = features.ValuationsEnabled,
            CanAccessReports = features.ReportsEnabled,
            HasApiAccess = features.ApiAccess,
            CanExportData = features.BulkExportEnabled,
            HasPrioritySupport = features.PrioritySupport,
            HasBulkImport = features.BulkImportEnabled,
            HasBulkExport = features.BulkExportEnabled,
            HasCustomBranding = features.CustomBranding
        };
    }

    /// <summary>
    /// Counts the organization's non-deleted RollingStocks rows and allows another item while that
    /// count is strictly below the plan limit. With a limit of 100, a count of 99 returns true and
    /// a count of 100 returns false.
    /// </summary>
    public async Task<bool> CanAddMoreItemsAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);
        // Runs after the feature lookup, so each call makes at least two database round trips.
        var currentItemCount = await _context.RollingStocks
            .CountAsync(r => r.OrganizationId == organizationId && r.DeletedAt == null, cancellationToken);

        return currentItemCount < features.MaxInventoryItems;
    }

    /// <summary>
    /// Counts only the non-deleted photos attached to this one entityId, because the limit applies
    /// per item. Under the free tier's int.MaxValue the check passes for any realistic count.
    /// </summary>
    public async Task<bool> CanAddMorePhotosAsync(Guid organizationId, Guid entityId, CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);
        var currentPhotoCount = await _context.Photos
            .CountAsync(p => p.OrganizationId == organizationId && p.EntityId == entityId && p.DeletedAt == null, cancellationToken);

        return currentPhotoCount < features.MaxPhotosPerItem;
    }

    /// <summary>
    /// Counts VisionAnalysisLogs rows created since the start of the current UTC month and allows
    /// another analysis while the count is below the monthly limit. A limit of 0 returns false
    /// without querying. With a limit of 25, a count of 24 returns true and a count of 25 returns
    /// false.
    /// </summary>
    public async Task<bool> CanUseVisionAnalysisAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);
        if (features.VisionAnalysisPerMonth == 0)
            return false;

        // Midnight on the first day of the current month, built from UtcNow, so the count starts
        // again when the UTC month changes.
        var startOfMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
        var currentMonthAnalysisCount = await _context.VisionAnalysisLogs
            .CountAsync(v => v.OrganizationId == organizationId && 
                           v.CreatedAt >= startOfMonth, cancellationToken);

        return currentMonthAnalysisCount < features.VisionAnalysisPerMonth;
    }

    /// <summary>
    /// Builds a usage snapshot from four lookups: the plan features, the non-deleted item count,
    /// the non-deleted photo count and this month's vision analysis count.
    /// </summary>
    public async Task<SubscriptionUsage> GetUsageAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);

        var itemCount = await _context.RollingStocks
            .CountAsync(r => r.OrganizationId == organizationId && r.DeletedAt == null, cancellationToken);

        // Unlike CanAddMorePhotosAsync, this counts photos across every entity of the
        // organization.
        var photoCount = await _context.Photos
            .CountAsync(p => p.OrganizationId == organizationId && p.DeletedAt == null, cancellationToken);

        var startOfMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
        var vsaCount = await _context.VisionAnalysisLogs
            .CountAsync(v => v.OrganizationId == organizationId && v.CreatedAt >= startOfMonth, cancellationToken);

        // The storage limit is derived by the resolver from the item and photo limits rather than
        // stored on the plan.
        var storageLimitGb = _planLimitResolver.GetStorageLimitGb(
            features.MaxInventoryItems,
            features.MaxPhotosPerItem);

        // StorageUsedGB counts each photo as 0.002 GB, so 500 photos report 1.0 GB.
        return new SubscriptionUsage
        {
            InventoryItemsUsed = itemCount,
            InventoryItemsLimit = features.MaxInventoryItems,
            PhotosUsed = photoCount,
            PhotosLimit = features.MaxPhotosPerItem * itemCount,
            VisionAnalysisUsed = vsaCount,
            VisionAnalysisLimit = features.VisionAnalysisPerMonth,
            StorageUsedGB = photoCount * 0.002m, // Rough estimate
            StorageLimitGB = storageLimitGb
        };
    }

    /// <summary>
    /// Process Stripe webhook with signature validation.
    /// SECURITY: Validates webhook signature to prevent forged webhook attacks.
    /// </summary>
    public async Task ProcessStripeWebhookAsync(string json, string signature, CancellationToken cancellationToken = default)
    {
        // Signature verification must succeed before any handler runs. Every failure in this
        // block, including a missing secret, is logged and rethrown, so the caller sees the
        // webhook as failed.
        Stripe.Event stripeEvent;
        
        try
        {
            // An empty or whitespace secret throws InvalidOperationException, which the general
            // catch logs as an error and rethrows. throwOnApiVersionMismatch: false lets events
            // built with a different Stripe API version through instead of rejecting them.
            var webhookSecret = _configuration["Stripe:WebhookSecret"];
            if (string.IsNullOrWhiteSpace(webhookSecret))
                throw new InvalidOperationException("Stripe webhook secret not configured (Stripe:WebhookSecret).");

            // Verify webhook signature to prevent forged webhooks
            // Use tolerance for timestamp validation (5 minutes)
            stripeEvent = EventUtility.ConstructEvent(
                json,
                signature,
                webhookSecret,
                tolerance: 300,
                throwOnApiVersionMismatch: false);
        }
        catch (Stripe.StripeException ex)
        {
            // ConstructEvent throws StripeException when the signature or timestamp does not
            // verify; that case is logged as a warning, while other errors are logged as errors.
            _logger.LogWarning(ex, "Invalid Stripe webhook signature.");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error validating Stripe webhook signature.");
            throw;
        }
        
        _logger.LogInformation("Processing Stripe webhook: {EventType}", stripeEvent.Type);

        // Dispatches on the event type string. Unknown types are logged at debug level and return
        // normally, so the webhook still counts as handled.
        switch (stripeEvent.Type)
        {
            case "checkout.session.completed":
                // A completed checkout can be a gift purchase or a founding-member sign-up;
                // HandleCheckoutCompleted decides which.
                await HandleCheckoutCompleted(stripeEvent.Data.Object, cancellationToken);
                break;
            case "customer.subscription.created":
            case "customer.subscription.updated":
                // Created and updated share one handler because it both inserts a missing row and
                // refreshes an existing one.
                await HandleSubscriptionUpdated(stripeEvent.Data.Object, cancellationToken);
                break;
            case "customer.subscription.deleted":
                await HandleSubscriptionDeleted(stripeEvent.Data.Object, cancellationToken);
                break;
            case "invoice.payment_succeeded":
                // Both invoice handlers only log, apart from the failure notification; they never
                // change subscription rows.
                await HandlePaymentSucceeded(stripeEvent.Data.Object, cancellationToken);
                break;
            case "invoice.payment_failed":
                await HandlePaymentFailed(stripeEvent.Data.Object, cancellationToken);
                break;
            default:
                _logger.LogDebug("Unhandled webhook event type: {EventType}", stripeEvent.Type);
                break;
        }
    }

    /// <summary>
    /// Inserts or refreshes the local row for a Stripe subscription. The organization is found by
    /// its Stripe customer id and the row by the Stripe subscription id. A payload that is not a
    /// Subscription, or an unknown customer, ends the handler without saving. For a new row, the
    /// first item's price id must match a plan's monthly or annual price. If no plan matches,
    /// nothing is added, SaveChangesAsync still runs, and the log shows a null subscription id.
    /// </summary>
    private async Task HandleSubscriptionUpdated(object eventData, CancellationToken cancellationToken)
    {
        // The Data.Object of the event is typed only as object here, so the pattern match decides
        // whether the payload can be used.
        if (eventData is not Subscription stripeSubscription)
        {
            _logger.LogWarning("Invalid subscription data in webhook");
            return;
        }

        var organization = await _context.Organizations
            .FirstOrDefaultAsync(o => o.StripeCustomerId == stripeSubscription.CustomerId, cancellationToken);

        // A checkout or account creation has to have stored the customer id on the organization
        // first; otherwise the event is ignored here.
        if (organization == null)
        {
            _logger.LogWarning("Organization not found for Stripe customer {CustomerId}", stripeSubscription.CustomerId);
            return;
        }

        // The lookup is not scoped to the organization found above; the Stripe subscription id
        // alone identifies the row.
        var subscription = await _context.OrganizationSubscriptions
            .FirstOrDefaultAsync(s => s.StripeSubscriptionId == stripeSubscription.Id, cancellationToken);

        if (subscription == null)
        {
            // Create new subscription record
            var stripePriceId = stripeSubscription.Items.Data.FirstOrDefault()?.Price?.Id;
            // A price id may match either column, so one query finds the plan whatever the billing
            // interval.
            var plan = await _context.SubscriptionPlans
                .FirstOrDefaultAsync(p => p.StripeMonthlyPriceId == stripePriceId ||
                                         p.StripeAnnualPriceId == stripePriceId, cancellationToken);

            if (plan != null)
            {
                // Determine billing interval from Stripe subscription
                var billingInterval = DetermineBillingIntervalFromPriceId(stripePriceId, plan);
                
                // The row starts from Create's defaults. Status and period end are then
                // overwritten from Stripe, and the period end falls back to Create's value when
                // the first item carries none.
                subscription = OrganizationSubscription.Create(organization.Id, plan.Id, billingInterval, planType: plan.PlanType);
                subscription.UpdateStripeSubscriptionId(stripeSubscription.Id);
                
                // Set initial status and period from Stripe
                var expiresAt = stripeSubscription.Items.Data.FirstOrDefault()?.CurrentPeriodEnd ?? subscription.CurrentPeriodEnd;
                // The same status mapping appears in the update branch below; keep the two
                // switches in step when a status is added.
                subscription.UpdateFromStripe(
                    stripeSubscription.Status switch
                    {
                        "active" => SubscriptionStatus.Active,
                        "past_due" => SubscriptionStatus.PastDue,
                        "canceled" => SubscriptionStatus.Cancelled,
                        "incomplete" => SubscriptionStatus.Incomplete,
                        _ => SubscriptionStatus.Cancelled
                    },
                    expiresAt);
                
                // Only staged here; the SaveChangesAsync after the branches commits it.
                _context.OrganizationSubscriptions.Add(subscription);
            }
        }
        else
        {
            // Update existing subscription
            var expiresAt = stripeSubscription.Items.Data.FirstOrDefault()?.CurrentPeriodEnd ?? subscription.CurrentPeriodEnd;
            // An existing row gets only its status and period end refreshed; its plan is not
            // changed from the Stripe price here.
            subscription.UpdateFromStripe(
                stripeSubscription.Status switch
                {
                    "active" => SubscriptionStatus.Active,
                    "past_due" => SubscriptionStatus.PastDue,
                    "canceled" => SubscriptionStatus.Cancelled,
                    "incomplete" => SubscriptionStatus.Incomplete,
                    _ => SubscriptionStatus.Cancelled
                },
                expiresAt);
        }

        // Runs on every path that reaches here, including a new subscription whose price matched
        // no plan, in which case nothing is pending.
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Updated subscription {SubscriptionId} for organization {OrganizationId}", 
            subscription?.Id, organization.Id);
    }

    /// <summary>
    /// Cancels the local row that matches the deleted Stripe subscription. An unknown id or a
    /// payload that is not a Subscription returns without saving or logging.
    /// </summary>
    private async Task HandleSubscriptionDeleted(object eventData, CancellationToken cancellationToken)
    {
        // Returns without a warning, unlike HandleSubscriptionUpdated.
        if (eventData is not Subscription stripeSubscription)
        {
            return;
        }

        var subscription = await _context.OrganizationSubscriptions
            .FirstOrDefaultAsync(s => s.StripeSubscriptionId == stripeSubscription.Id, cancellationToken);

        if (subscription != null)
        {
            // The row is found by Stripe id alone, whatever its current status.
            subscription.Cancel();
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Cancelled subscription {SubscriptionId} due to Stripe deletion", subscription.Id);
        }
    }

    /// <summary>
    /// Only logs the paid amount. Stripe amounts are in the currency's smallest unit, so an
    /// AmountPaid of 1999 is logged as 19.99.
    /// </summary>
    private async Task HandlePaymentSucceeded(object eventData, CancellationToken cancellationToken)
    {
        if (eventData is not Invoice invoice)
        {
            return;
        }

        _logger.LogInformation("Payment succeeded for invoice {InvoiceId}, amount: {Amount}", invoice.Id, (decimal)invoice.AmountPaid / 100m);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Logs the failed invoice and, when the invoice names a customer, notifies one billing admin
    /// of the matching non-deleted organization. Any error during the lookup or the send is logged
    /// and swallowed, so a failed notification does not fail the webhook.
    /// </summary>
    private async Task HandlePaymentFailed(object eventData, CancellationToken cancellationToken)
    {
        if (eventData is not Invoice invoice)
        {
            return;
        }

        _logger.LogWarning("Payment failed for invoice {InvoiceId}, amount due: {AmountDue}", invoice.Id, (decimal)invoice.AmountDue / 100m);

        // Send notification to billing admin
        if (!string.IsNullOrEmpty(invoice.CustomerId))
        {
            try
            {
                // The customer id links the invoice to an organization; soft-deleted organizations
                // are skipped, and no notification goes out when none matches.
                var organization = await _context.Organizations
                    .FirstOrDefaultAsync(o => o.StripeCustomerId == invoice.CustomerId && o.DeletedAt == null, cancellationToken);

                // Among active, non-deleted members allowed to manage billing, a member for whom
                // this is the home organization comes first, then the earliest joiner. Only that
                // one member is notified; with no such member, nothing is sent.
                if (organization != null)
                {
                    // Get billing admin (first admin with CanManageBilling, prioritize home)
                    var billingAdmin = await _context.OrganizationMemberships
                        .Where(m => m.OrganizationId == organization.Id && 
                                   m.CanManageBilling && 
                                   m.Status == MemberStatus.Active &&
                                   m.DeletedAt == null)
                        .OrderBy(m => m.IsHomeOrganization ? 0 : 1)
                        .ThenBy(m => m.JoinedAt)
                        .FirstOrDefaultAsync(cancellationToken);

                    if (billingAdmin != null)
                    {
                        // The plan name comes from the newest Active subscription. With none, the
                        // message reads "your subscription".
                        var planName = await _context.OrganizationSubscriptions
                            .Where(s => s.OrganizationId == organization.Id && s.Status == SubscriptionStatus.Active)
                            .OrderByDescending(s => s.CreatedAt)
                            .Select(s => s.Plan!.Name)
                            .FirstOrDefaultAsync(cancellationToken) ?? "subscription";

                        // AmountDue is shown in major units with two decimals after a dollar sign,
                        // so 2500 becomes $25.00 whatever the invoice currency.
                        await _notificationService.SendSystemNotificationAsync(
                            userId: billingAdmin.UserId,
                            title: "Payment Failed",
                            message: $"Payment of ${(decimal)invoice.AmountDue / 100m:F2} for your {planName} failed. Please update your payment method to avoid service interruption.",
                            cancellationToken);

                        _logger.LogInformation("Sent payment failure notification to billing admin {UserId} for invoice {InvoiceId}", 
                            billingAdmin.UserId, invoice.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send payment failure notification for invoice {InvoiceId}", invoice.Id);
            }
        }
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Handles gift subscription checkout completion webhook.
    /// Creates GiftSubscription record and sends notification emails.
    /// </summary>
    private async Task HandleGiftSubscriptionCheckout(Stripe.Checkout.Session session, CancellationToken cancellationToken)
    {
        // Turns a paid gift checkout into a GiftSubscription row and then emails the purchaser and
        // the recipient. A missing purchaser email, recipient email or tier name, or a
        // duration_months that is not an integer, logs an error and returns without saving, so the
        // webhook is still acknowledged. An exception anywhere in the try is logged and rethrown,
        // which fails the webhook.
        _logger.LogInformation("Processing gift subscription checkout: {SessionId}", session.Id);

        try
        {
            // Extract gift metadata from session
            var metadata = session.Metadata;
            // purchaser_email falls back to the session's customer email, tier_name falls back to
            // tier_id, and billing_interval defaults to "Monthly" when absent.
            var purchaserEmail = metadata.GetValueOrDefault("purchaser_email") ?? session.CustomerEmail;
            var recipientEmail = metadata.GetValueOrDefault("recipient_email");
            var recipientName = metadata.GetValueOrDefault("recipient_name");
            var tierName = metadata.GetValueOrDefault("tier_name") ?? metadata.GetValueOrDefault("tier_id");
            var durationMonths = metadata.GetValueOrDefault("duration_months");
            var billingInterval = metadata.GetValueOrDefault("billing_interval", "Monthly");
            var personalMessage = metadata.GetValueOrDefault("personal_message");
            var promotionalCode = metadata.GetValueOrDefault("promotional_code");

            // Validate required fields
            if (string.IsNullOrWhiteSpace(purchaserEmail))
            {
                _logger.LogError("Missing purchaser_email in gift checkout session {SessionId}", session.Id);
                return;
            }

            if (string.IsNullOrWhiteSpace(recipientEmail))
            {
                _logger.LogError("Missing recipient_email in gift checkout session {SessionId}", session.Id);
                return;
            }

            if (string.IsNullOrWhiteSpace(tierName))
            {
                _logger.LogError("Missing tier_name in gift checkout session {SessionId}", session.Id);
                return;
            }

            // Parsing happens in the condition, so duration is assigned only when the value is a
            // valid integer.
            if (string.IsNullOrWhiteSpace(durationMonths) || !int.TryParse(durationMonths, out var duration))
            {
                _logger.LogError("Invalid or missing duration_months in gift checkout session {SessionId}", session.Id);
                return;
            }

            // Check if gift already exists for this session (prevent duplicates)
            var existingGift = await _context.GiftSubscriptions
                .FirstOrDefaultAsync(g => g.StripeSessionId == session.Id, cancellationToken);

            // Stripe can deliver the same event more than once; the session-id check makes a
            // repeated delivery stop here instead of creating a second gift and sending the emails
            // again.
            if (existingGift != null)
            {
                _logger.LogWarning(
                    "Gift subscription already exists for session {SessionId}, Gift={GiftId}. Skipping duplicate creation.",
                    session.Id, existingGift.Id);
                return;
            }

            // Look up subscription tier
            var tier = await _context.SubscriptionPlans
                .FirstOrDefaultAsync(p => p.Name.ToLower() == tierName.ToLower(), cancellationToken);

            // Plan names are compared in lower case, so "pro" and "Pro" find the same plan.
            if (tier == null)
            {
                _logger.LogError("Subscription tier not found: {TierName} for session {SessionId}", tierName, session.Id);
                return;
            }

            // Get amount paid from session
            var amountPaid = session.AmountTotal.HasValue ? (decimal)session.AmountTotal.Value / 100m : 0m;

            // Calculate discount amount if promotional code was used
            decimal? discountAmount = null;
            // Both stay null unless the promotional code resolves below. The amountPaid above was
            // converted from minor units and is 0 when AmountTotal is absent.
            Guid? promotionalCodeId = null;

            // A code counts only when an active code matches its upper-cased form. The discount is
            // subtotal minus total in major units, so 5000 and 4000 give 10.00. Without both
            // amounts the code is still linked, but discountAmount stays null.
            if (!string.IsNullOrWhiteSpace(promotionalCode))
            {
                var promo = await _context.PromotionalCodes
                    .FirstOrDefaultAsync(p => p.Code == promotionalCode.ToUpperInvariant() && p.IsActive, cancellationToken);

                if (promo != null)
                {
                    promotionalCodeId = promo.Id;
                    
                    // Discount is the difference between subtotal and total
                    if (session.AmountSubtotal.HasValue && session.AmountTotal.HasValue)
                    {
                        discountAmount = (decimal)(session.AmountSubtotal.Value - session.AmountTotal.Value) / 100m;
                    }

                    _logger.LogInformation("Gift purchase used promotional code: {PromoCode}, Discount={Discount:C}", 
                        promotionalCode, discountAmount ?? 0);
                }
            }

            // Create gift subscription record
            var gift = GiftSubscription.Create(
                purchaserEmail: purchaserEmail,
                recipientEmail: recipientEmail,
                tierId: tier.Id,
                billingInterval: billingInterval,
                durationMonths: duration,
                priceId: tier.StripeMonthlyPriceId ?? tier.StripeAnnualPriceId ?? "dynamic",
                amountPaid: amountPaid,
                message: personalMessage,
                recipientName: recipientName,
                purchaserName: null,
                purchaserId: null,
                promotionalCodeId: promotionalCodeId,
                discountAmount: discountAmount);

            // Set Stripe session ID and payment intent ID
            gift.SetStripeSessionId(session.Id);
            // A session need not carry a payment intent, so one is stored only when present.
            if (!string.IsNullOrWhiteSpace(session.PaymentIntentId))
            {
                gift.SetStripePaymentIntent(session.PaymentIntentId);
            }

            // Save gift subscription
            _context.GiftSubscriptions.Add(gift);

            // Increment promotional code usage if applicable
            if (promotionalCodeId.HasValue && discountAmount.HasValue)
            {
                // Usage is incremented only when a discount was computed. A code that matched
                // without both session amounts is linked to the gift but does not count as used.
                var promo = await _context.PromotionalCodes.FirstOrDefaultAsync(p => p.Id == promotionalCodeId.Value, cancellationToken);
                if (promo != null)
                {
                    promo.Use();
                }
            }

            // The gift and any promotional-code usage change are committed together before either
            // email is sent, so an email failure cannot undo the stored purchase.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Gift subscription created from webhook: {GiftId}, Code={Code}, Session={SessionId}",
                gift.Id, gift.Code, session.Id);

            // Send notification emails
            await SendGiftPurchaseConfirmationEmailAsync(purchaserEmail, gift, tier, cancellationToken);
            // Both email helpers catch and log their own errors, so a failed email never reaches
            // the catch below. The recipient email goes to the address stored on the gift.
            await SendGiftNotificationEmailAsync(purchaserEmail, gift, tier, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing gift subscription checkout for session {SessionId}", session.Id);
            throw;
        }
    }

    /// <summary>
    /// Routes a completed checkout. Gift purchases go to the gift handler, founding-member
    /// checkouts create or link an account, and any other checkout is logged and ignored. Both
    /// flags are read from session metadata and must equal the string "true" exactly.
    /// </summary>
    private async Task HandleCheckoutCompleted(object eventData, CancellationToken cancellationToken)
    {
        if (eventData is not Stripe.Checkout.Session session)
        {
            _logger.LogWarning("Invalid checkout session data in webhook");
            return;
        }

        // Check if this is a gift subscription purchase
        var isGift = session.Metadata.ContainsKey("gift_subscription") && 
                    session.Metadata["gift_subscription"] == "true";

        // The gift check comes first, so a session flagged as both a gift and a founding member is
        // handled only as a gift.
        if (isGift)
        {
            await HandleGiftSubscriptionCheckout(session, cancellationToken);
            return;
        }

        // Check for founding member flag
        var isFoundingMember = session.Metadata.ContainsKey("founding_member") && 
                              session.Metadata["founding_member"] == "true";

        if (!isFoundingMember)
        {
            _logger.LogInformation("Non-founding-member checkout {SessionId}, skipping auto-account creation", session.Id);
            return;
        }

        // Metadata defaults are "hobbyist" for tier and "monthly" for billing_period.
        var customerEmail = session.CustomerDetails?.Email;
        var customerId = session.CustomerId;
        var subscriptionId = session.SubscriptionId;
        var tier = session.Metadata.GetValueOrDefault("tier", "hobbyist");
        var billingPeriod = session.Metadata.GetValueOrDefault("billing_period", "monthly");

        // The email is the account key; without it nothing is created or linked, and the webhook
        // still returns normally.
        if (string.IsNullOrEmpty(customerEmail))
        {
            _logger.LogError("No customer email in checkout session {SessionId}", session.Id);
            return;
        }

        // Errors while creating or linking the account are logged and rethrown, failing the
        // webhook; email errors are caught in inner blocks and are not rethrown.
        try
        {
            // Check if user already exists (idempotency)
            var existingUser = await _userManager.FindByEmailAsync(customerEmail);

            // When the account already exists, no user or organization is created. The
            // subscription is linked to the user's home organization, found where CreatedBy equals
            // the user's id as a string.
            if (existingUser != null)
            {
                _logger.LogInformation("User {Email} already exists from session {SessionId}, linking subscription",
                    customerEmail, session.Id);

                // Link subscription to existing user's organization
                var existingOrg = await _context.Organizations
                    .FirstOrDefaultAsync(o => o.CreatedBy == existingUser.Id.ToString() && o.IsHomeOrganization == true,
                        cancellationToken);

                // Without that organization or a subscription id the method returns having changed
                // nothing and sent no email.
                if (existingOrg != null && !string.IsNullOrEmpty(subscriptionId))
                {
                    existingOrg.StripeCustomerId = customerId;
                    // LinkSubscriptionToOrganization only stages the row, and the save on the next
                    // line commits it together with the customer id. A Stripe subscription id
                    // already on record makes it return early, so a repeated delivery saves only
                    // the customer id.
                    await LinkSubscriptionToOrganization(existingOrg.Id, subscriptionId, tier, billingPeriod, cancellationToken);
                    await _context.SaveChangesAsync(cancellationToken);
                    
                    // Send subscription confirmation email for webhook-created subscription
                    // This handles Stripe portal changes and other external sources
                    try
                    {
                        // Uses the same tier mapping as LinkSubscriptionToOrganization, except
                        // that an unknown tier keeps its raw text here, so "xyz" is shown as xyz.
                        var planDisplayName = tier.ToLower() switch
                        {
                            "hobbyist" => "Hobbyist",
                            "collector" => "Hobbyist", // Legacy mapping
                            "family" => "Family",
                            "pro" => "Pro",
                            "club" => "Club",
                            "museum" => "Museum",
                            _ => tier
                        };
                        
                        var dashboardUrl = _linkBuilder.GetBaseUrl() + "/app/dashboard";
                        // Name falls back from display name to user name to the part of the email
                        // before the @. Only the exact value "annual" is worded as "annually".
                        var confirmationViewModel = new
                        {
                            Name = existingUser.DisplayName ?? existingUser.UserName ?? customerEmail.Split('@')[0],
                            Plan = planDisplayName,
                            BillingCycle = billingPeriod == "annual" ? "annually" : "monthly",
                            DashboardUrl = dashboardUrl
                        };
                        
                        await _emailService.SendEmailAsync(
                            to: customerEmail,
                            subject: $"Your NorraTia {planDisplayName} Subscription is Active!",
                            templateName: "subscription-confirmation",
                            model: confirmationViewModel,
                            cancellationToken);
                        
                        _logger.LogInformation(
                            "✅ Sent subscription confirmation email to existing user {Email} (tier: {Tier}, billing: {BillingPeriod}, session: {SessionId})",
                            customerEmail, tier, billingPeriod, session.Id);
                    }
                    catch (Exception ex)
                    {
                        // Don't fail the entire webhook handler if email fails
                        _logger.LogError(ex, 
                            "Failed to send subscription confirmation email to {Email}, but subscription was linked successfully (session: {SessionId})",
                            customerEmail, session.Id);
                    }
                }

                return;
            }

            // Create new user with temporary password
            var temporaryPassword = GenerateSecurePassword();
            var userId = Guid.NewGuid();
            var displayName = customerEmail.Split('@')[0]; // Extract name from email

            // User name and email are both the address, with upper-cased normalized forms set
            // directly; EmailConfirmed and IsActivated are set to true at creation.
            var user = new NorraTia.Domain.Identity.ApplicationUser
            {
                Id = userId,
                Email = customerEmail,
                UserName = customerEmail,
                NormalizedEmail = customerEmail.ToUpperInvariant(),
                NormalizedUserName = customerEmail.ToUpperInvariant(),
                DisplayName = displayName,
                EmailConfirmed = true, // Mark as confirmed since they paid
                IsActivated = true,
                CreatedAt = DateTime.UtcNow,
                SecurityStamp = Guid.NewGuid().ToString()
            };

            var result = await _userManager.CreateAsync(user, temporaryPassword);

            // A failed CreateAsync throws before anything else is staged, so the outer catch logs,
            // rethrows and no organization is saved.
            if (!result.Succeeded)
            {
                _logger.LogError("Failed to create user {Email} from session {SessionId}: {Errors}",
                    customerEmail, session.Id, string.Join(", ", result.Errors.Select(e => e.Description)));
                throw new Exception($"User creation failed: {string.Join(", ", result.Errors.Select(e => e.Description))}");
            }

            // Create home organization
            var homeOrg = Organization.CreateHomeOrganization(userId, displayName, customerEmail);
            // HandleSubscriptionUpdated and HandlePaymentFailed later use this customer id to find
            // the organization.
            homeOrg.StripeCustomerId = customerId;
            homeOrg.CreatedBy = "System-Stripe-Webhook";
            homeOrg.UpdatedBy = "System-Stripe-Webhook";

            // The organization, the membership and the optional subscription are only staged until
            // the single SaveChangesAsync below.
            _context.Organizations.Add(homeOrg);

            // Create active membership
            var membership = OrganizationMembership.CreateHomeOrganizationMembership(userId, homeOrg.Id);
            membership.CreatedBy = "System-Stripe-Webhook";
            membership.UpdatedBy = "System-Stripe-Webhook";

            _context.OrganizationMemberships.Add(membership);

            // Link subscription if present
            if (!string.IsNullOrEmpty(subscriptionId))
            {
                await LinkSubscriptionToOrganization(homeOrg.Id, subscriptionId, tier, billingPeriod, cancellationToken);
            }

            // Must run before the reset email so the account and its organization exist before the
            // user is told to sign in.
            await _context.SaveChangesAsync(cancellationToken);

            // Send password reset email (allows user to set their own password)
            try
            {
                // The reset token comes from Identity's token providers for this user. The 24
                // hours given to the template is fixed here, not read from those providers.
                var passwordResetToken = await _userManager.GeneratePasswordResetTokenAsync(user);
                var passwordResetUrl = _linkBuilder.BuildResetPasswordUrl(customerEmail, passwordResetToken);
                
                var resetEmailModel = new
                {
                    Name = displayName,
                    ResetUrl = passwordResetUrl,
                    ExpirationHours = 24
                };

                await _emailService.SendEmailAsync(
                    to: customerEmail,
                    subject: "Welcome to NorraTia - Set Your Password",
                    templateName: "password-reset",
                    model: resetEmailModel,
                    cancellationToken);

                _logger.LogInformation("✅ Created founding member account for {Email} and sent password setup email (tier: {Tier}, billing: {BillingPeriod}, session: {SessionId})", 
                    customerEmail, tier, billingPeriod, session.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send password setup email to {Email}, but account was created successfully (session: {SessionId})",
                    customerEmail, session.Id);
                // Don't fail the entire webhook handler if email fails
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to handle checkout completion for session {SessionId}", session.Id);
            throw;
        }
    }

    /// <summary>
    /// Stages, without saving, an Active subscription for the organization on the plan named by
    /// tier. An unknown tier falls back to Hobbyist, and "collector" also maps to Hobbyist. A
    /// missing or deleted plan throws InvalidOperationException to the caller's catch. If the
    /// Stripe subscription id is already on record, the method returns early so a repeated webhook
    /// adds no second row. The caller must call SaveChangesAsync.
    /// </summary>
    private async Task LinkSubscriptionToOrganization(
        Guid organizationId,
        string stripeSubscriptionId,
        string tier,
        string billingPeriod,
        CancellationToken cancellationToken)
    {
        var planName = tier.ToLower() switch
        {
            "hobbyist" => "Hobbyist",
            "collector" => "Hobbyist", // Legacy mapping
            "family" => "Family",
            "pro" => "Pro",
            "club" => "Club",
            "museum" => "Museum",
            _ => "Hobbyist"
        };

        // Plan names here are matched exactly, unlike the case-insensitive tier lookup in the gift
        // handler.
        var plan = await _context.SubscriptionPlans
            .FirstOrDefaultAsync(p => p.Name == planName && p.DeletedAt == null, cancellationToken);

        if (plan == null)
        {
            _logger.LogError("Subscription plan {PlanName} not found", planName);
            throw new InvalidOperationException($"Plan {planName} not found");
        }

        // Check if subscription already exists
        var existingSub = await _context.OrganizationSubscriptions
            .FirstOrDefaultAsync(s => s.StripeSubscriptionId == stripeSubscriptionId, cancellationToken);

        if (existingSub != null)
        {
            _logger.LogInformation("Subscription {SubscriptionId} already exists for organization {OrganizationId}",
                stripeSubscriptionId, organizationId);
            return;
        }

        // Only "annual", in any letter case, gives Annual; any other value, such as "yearly",
        // gives Monthly.
        var billingInterval = billingPeriod.ToLower() == "annual"
            ? Domain.Entities.BillingInterval.Annual
            : Domain.Entities.BillingInterval.Monthly;

        var subscription = OrganizationSubscription.Create(
            organizationId,
            plan.Id,
            billingInterval,
            planType: plan.PlanType);
        
        subscription.UpdateStripeSubscriptionId(stripeSubscriptionId);

        // Set initial status and period
        var expiresAt = billingInterval == Domain.Entities.BillingInterval.Annual
            ? DateTime.UtcNow.AddYears(1)
            : DateTime.UtcNow.AddMonths(1);
        
        // The period end is estimated locally from now, one year or one month ahead. A later
        // customer.subscription.updated event overwrites it with Stripe's value, because that
        // handler finds this row by its Stripe id.
        subscription.UpdateFromStripe(SubscriptionStatus.Active, expiresAt);

        _context.OrganizationSubscriptions.Add(subscription);

        _logger.LogInformation("Linked subscription {SubscriptionId} to organization {OrganizationId} with plan {PlanName}",
            stripeSubscriptionId, organizationId, planName);
    }

    /// <summary>
    /// Fills 32 bytes from the cryptographic random generator and Base64-encodes them into a
    /// 44-character string ending in one '=' pad.
    /// </summary>
    private static string GenerateSecurePassword()
    {
        // Generate a secure random password for founding members
        // They can reset it using the forgot password flow
        var bytes = new byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Determines BillingInterval from Stripe subscription pricing.
    /// Fetches the subscription from Stripe and matches the price ID to determine interval.
    /// </summary>
    private async Task<BillingInterval> DetermineBillingIntervalAsync(
        string stripeSubscriptionId,
        SubscriptionPlan plan,
        CancellationToken cancellationToken)
    {
        // Fetches the subscription from Stripe and classifies its first item's price with
        // DetermineBillingIntervalFromPriceId. With no items, or on any exception from the Stripe
        // call, it logs and returns Monthly, so the caller never sees an error from here.
        try
        {
            var service = new Stripe.SubscriptionService();
            var stripeSubscription = await service.GetAsync(stripeSubscriptionId, cancellationToken: cancellationToken);
            
            if (stripeSubscription?.Items?.Data != null && stripeSubscription.Items.Data.Any())
            {
                // Only the first item is examined; other items on a multi-item subscription do not
                // affect the result.
                var stripePriceId = stripeSubscription.Items.Data.First().Price.Id;
                return DetermineBillingIntervalFromPriceId(stripePriceId, plan);
            }
            
            _logger.LogWarning("Could not determine billing interval from Stripe subscription {SubscriptionId}, defaulting to Monthly", 
                stripeSubscriptionId);
            return BillingInterval.Monthly;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching Stripe subscription {SubscriptionId} to determine billing interval, defaulting to Monthly", 
                stripeSubscriptionId);
            return BillingInterval.Monthly;
        }
    }

    /// <summary>
    /// Determines BillingInterval by matching Stripe price ID against plan pricing.
    /// </summary>
    private BillingInterval DetermineBillingIntervalFromPriceId(string stripePriceId, SubscriptionPlan plan)
    {
        // The annual price is checked before the monthly one, and a plan's price id is compared
        // only when it is set, so a plan without an annual price can never produce Annual. Every
        // unmatched case returns Monthly, the last one with a warning.
        if (string.IsNullOrEmpty(stripePriceId))
        {
            _logger.LogWarning("No Stripe price ID provided, defaulting to Monthly");
            return BillingInterval.Monthly;
        }

        if (!string.IsNullOrEmpty(plan.StripeAnnualPriceId) && stripePriceId == plan.StripeAnnualPriceId)
        {
            _logger.LogInformation("Stripe price {PriceId} matches annual pricing for plan {PlanName}", 
                stripePriceId, plan.Name);
            return BillingInterval.Annual;
        }

        if (!string.IsNullOrEmpty(plan.StripeMonthlyPriceId) && stripePriceId == plan.StripeMonthlyPriceId)
        {
            _logger.LogInformation("Stripe price {PriceId} matches monthly pricing for plan {PlanName}", 
                stripePriceId, plan.Name);
            return BillingInterval.Monthly;
        }

        _logger.LogWarning("Stripe price {PriceId} does not match any configured pricing for plan {PlanName}, defaulting to Monthly", 
            stripePriceId, plan.Name);
        return BillingInterval.Monthly;
    }

    /// <summary>
    /// Sends confirmation email to the gift purchaser with redemption code and details.
    /// </summary>
    private async Task SendGiftPurchaseConfirmationEmailAsync(
        string purchaserEmail,
        GiftSubscription gift,
        SubscriptionPlan tier,
        CancellationToken cancellationToken)
    {
        // Fills a string dictionary for the gift-purchase-confirmation template, using fallbacks
        // for the optional fields, and sends it to the purchaser. Any error is logged and
        // swallowed.
        try
        {
            // The "C" format and the month name follow the server's current culture, so the amount
            // and the expiry date read differently under different cultures.
            var model = new Dictionary<string, string>
            {
                { "purchaser_name", gift.PurchaserName ?? "Valued Customer" },
                { "recipient_email", gift.RecipientEmail },
                { "recipient_name", gift.RecipientName ?? gift.RecipientEmail },
                { "tier_name", tier.Name },
                { "duration_months", gift.DurationMonths.ToString() },
                { "redemption_code", gift.Code },
                { "amount_paid", gift.AmountPaid.ToString("C") },
                { "expires_at", gift.ExpiresAt.ToString("MMMM dd, yyyy") },
                { "redemption_url", _linkBuilder.BuildRedemptionUrl(gift.Code) },
                { "personal_message", gift.Message ?? "" }
            };

            await _emailService.SendEmailAsync(
                to: purchaserEmail,
                subject: "Gift Subscription Purchase Confirmation",
                templateName: "gift-purchase-confirmation",
                model: model,
                cancellationToken);

            _logger.LogInformation("Gift purchase confirmation email sent to purchaser: {Email}", purchaserEmail);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send gift purchase confirmation email to: {Email}", purchaserEmail);
            // Don't fail the entire checkout if email fails
        }
    }

    /// <summary>
    /// Sends notification email to the gift recipient with redemption code and instructions.
    /// </summary>
    private async Task SendGiftNotificationEmailAsync(
        string purchaserEmail,
        GiftSubscription gift,
        SubscriptionPlan tier,
        CancellationToken cancellationToken)
    {
        // Same pattern for the gift-notification template, sent to gift.RecipientEmail. The
        // purchaser's name falls back to "A Friend" and the recipient's to "Valued Customer". No
        // amount is included for the recipient.
        try
        {
            var model = new Dictionary<string, string>
            {
                { "purchaser_name", gift.PurchaserName ?? "A Friend" },
                { "recipient_name", gift.RecipientName ?? "Valued Customer" },
                { "tier_name", tier.Name },
                { "duration_months", gift.DurationMonths.ToString() },
                { "redemption_code", gift.Code },
                { "expires_at", gift.ExpiresAt.ToString("MMMM dd, yyyy") },
                { "redemption_url", _linkBuilder.BuildRedemptionUrl(gift.Code) },
                { "personal_message", gift.Message ?? "" }
            };

            await _emailService.SendEmailAsync(
                to: gift.RecipientEmail,
                subject: "You've Received a Gift Subscription!",
                templateName: "gift-notification",
                model: model,
                cancellationToken);

            _logger.LogInformation("Gift notification email sent to recipient: {Email}", gift.RecipientEmail);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send gift notification email to: {Email}", gift.RecipientEmail);
            // Don't fail the entire checkout if email fails
        }
    }

    /// <summary>
    /// Re-sends the recipient notification email for a gift subscription.
    /// </summary>
    public async Task SendGiftNotificationAsync(Guid giftSubscriptionId, CancellationToken cancellationToken = default)
    {
        // Loads the gift with its Tier and resends the recipient email. A missing gift or tier
        // logs a warning and throws InvalidOperationException. A failure while sending is only
        // logged by SendGiftNotificationEmailAsync, so this method then completes normally.
        var gift = await _context.GiftSubscriptions
            .Include(g => g.Tier)
            .FirstOrDefaultAsync(g => g.Id == giftSubscriptionId, cancellationToken);

        if (gift == null)
        {
            _logger.LogWarning("Gift subscription not found for notification: {GiftId}", giftSubscriptionId);
            throw new InvalidOperationException("Gift subscription not found");
        }

        if (gift.Tier == null)
        {
            _logger.LogWarning("Tier not found for gift subscription: {GiftId}", giftSubscriptionId);
            throw new InvalidOperationException("Gift subscription tier not found");
        }

        // Extract purchaser email from gift (it's the creator)
        var purchaserEmail = gift.PurchaserEmail;

        await SendGiftNotificationEmailAsync(purchaserEmail, gift, gift.Tier, cancellationToken);
    }
}
