/*
 * Builds a billing overview for the current user's organization by combining database records with
 * data from Stripe. HandleAsync loads the organization and its newest live subscription, then
 * LoadUsageStatistics fills usage counts against plan limits. LoadStripeData adds payment methods
 * and invoices only when the organization has a Stripe customer ID. Each step writes into one
 * shared BillingOverviewDto, which is returned as Success only if no unhandled exception escapes.
 * Stripe errors are logged and leave those lists empty, while any other failure turns the whole
 * result into a Failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Billing;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Stripe;

namespace NorraTia.Application.Queries.Billing;

// ============================================================
// GetBillingOverviewQueryHandler
// ============================================================
public class GetBillingOverviewQueryHandler : IQueryHandler<GetBillingOverviewQuery, Result<BillingOverviewDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IStripeService _stripeService;
    private readonly ILogger<GetBillingOverviewQueryHandler> _logger;

    public GetBillingOverviewQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IStripeService stripeService,
        ILogger<GetBillingOverviewQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<Result<BillingOverviewDto>> HandleAsync(GetBillingOverviewQuery query, CancellationToken cancellationToken)
    {
        // Guid.Empty stands for "no organization", so the call fails here before any query runs.
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
        {
            return Result<BillingOverviewDto>.Failure("No organization context");
        }

        // Later steps fill this single DTO in place, and the helper methods mutate it rather than
        // returning values.
        var result = new BillingOverviewDto();

        // Anything thrown below, other than a StripeException handled inside LoadStripeData, is
        // caught at the end and reported as a Failure carrying the exception message.
        try
        {
            // Load organization to get Stripe customer ID
            var organization = await _context.Organizations
                .AsNoTracking()
                .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken);

            if (organization == null)
            {
                return Result<BillingOverviewDto>.Failure("Organization not found");
            }

            result.StripeCustomerId = organization.StripeCustomerId;

            // Load current subscription with plan
            var subscription = await _context.OrganizationSubscriptions
                .AsNoTracking()
                .Include(s => s.Plan)
                .Where(s => s.OrganizationId == organizationId)
                .Where(s => s.Status == Domain.Enums.SubscriptionStatus.Active
                         || s.Status == Domain.Enums.SubscriptionStatus.Trialing
                         || s.Status == Domain.Enums.SubscriptionStatus.PastDue)
                .OrderByDescending(s => s.CreatedAt)
                .FirstOrDefaultAsync(cancellationToken);

            // Among Active, Trialing and PastDue rows the newest by CreatedAt wins. With none,
            // Subscription stays unset and usage falls back to default limits. Prices are
            // converted from cents, so 1999 becomes 19.99m, and a missing annual price stays null.
            if (subscription != null)
            {
                result.Subscription = new SubscriptionDto
                {
                    Id = subscription.Id,
                    OrganizationId = subscription.OrganizationId,
                    SubscriptionPlanId = subscription.SubscriptionPlanId,
                    PlanName = subscription.Plan.Name,
                    PlanTier = subscription.Plan.Tier,
                    Status = subscription.Status.ToString(),
                    BillingInterval = subscription.BillingInterval,
                    CurrentPeriodStart = subscription.CurrentPeriodStart,
                    CurrentPeriodEnd = subscription.CurrentPeriodEnd,
                    TrialEndDate = subscription.TrialEndDate,
                    CancelledAt = subscription.CancelledAt,
                    CurrentUsage = subscription.CurrentUsage,
                    StripeSubscriptionId = subscription.StripeSubscriptionId,
                    CreatedAt = subscription.CreatedAt,
                    Features = subscription.Plan.Features,
                    MonthlyPrice = subscription.Plan.MonthlyPriceCents / 100m,
                    AnnualPrice = subscription.Plan.AnnualPriceCents.HasValue
                        ? subscription.Plan.AnnualPriceCents.Value / 100m
                        : null
                };
            }

            // Load usage statistics
            await LoadUsageStatistics(result, organizationId, subscription, cancellationToken);

            // Load Stripe data if customer exists
            if (!string.IsNullOrEmpty(organization.StripeCustomerId))
            {
                // Reached only for a non-empty customer ID, so organizations without Stripe get
                // empty payment method and invoice lists.
                await LoadStripeData(result, organization.StripeCustomerId, cancellationToken);
            }

            return Result<BillingOverviewDto>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading billing overview for organization {OrganizationId}", organizationId);
            return Result<BillingOverviewDto>.Failure("Failed to load billing data: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs three separate queries: live (non-deleted) inventory count, photo count and byte total,
    /// and AI analyses since the start of the UTC month. It then sets them against the plan's
    /// feature limits, using default limits when subscription is null.
    /// </summary>
    private async Task LoadUsageStatistics(
        BillingOverviewDto result,
        Guid organizationId,
        Domain.Entities.OrganizationSubscription? subscription,
        CancellationToken cancellationToken)
    {
        // Inventory items count
        var itemsCount = await _context.RollingStocks
            .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Storage: sum of FileSize on non-deleted photos
        var storageStats = await _context.Photos
            .Where(p => p.OrganizationId == organizationId)
            .Where(p => p.DeletedAt == null)
            .GroupBy(p => 1)
            .Select(g => new { Count = g.Count(), TotalSize = g.Sum(p => p.FileSize) })
            .FirstOrDefaultAsync(cancellationToken);

        // AI analyses this month
        var startOfMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
        // startOfMonth is midnight on day 1 of the current UTC month, so the count restarts each
        // month.
        var aiAnalysesCount = await _context.VisionAnalysisLogs
            .Where(v => v.OrganizationId == organizationId)
            .Where(v => v.CreatedAt >= startOfMonth)
            .CountAsync(cancellationToken);

        // Plan limits
        var features = subscription?.Plan.Features;
        // Without a subscription the defaults are 100 items, 2 GB, 1 photo per item and an AI
        // limit of 0.
        var inventoryLimit = features?.MaxInventoryItems ?? 100;
        var storageLimitGb = features?.MaxStorageGb ?? 2;
        var aiLimit = features?.MaxAiAnalysesPerMonth ?? 0;
        var photosPerItemLimit = features?.MaxPhotosPerItem ?? 1;

        // GroupBy on a constant gives one group, so count and sum come from a single query. With
        // no photos there is no group and the ?? 0 fallbacks apply. 2 GB gives 2 * 1024^3 =
        // 2147483648 bytes, computed as long through the 1024L factors. An AI limit of 0 is
        // reported as int.MaxValue. The photo limit scales with items, so 5 per item across 20
        // items gives 100.
        result.Usage = new BillingUsageDto
        {
            InventoryItemsUsed = itemsCount,
            InventoryItemsLimit = inventoryLimit,
            StorageUsedBytes = storageStats?.TotalSize ?? 0,
            StorageLimitBytes = storageLimitGb * 1024L * 1024L * 1024L,
            AiAnalysesUsed = aiAnalysesCount,
            AiAnalysesLimit = aiLimit == 0 ? int.MaxValue : aiLimit,
            PhotosUsed = storageStats?.Count ?? 0,
            PhotosLimit = photosPerItemLimit * itemsCount
        };
    }

    /// <summary>
    /// Payment methods and then invoices are appended to the result's lists. A StripeException at
    /// any point stops further loading but keeps entries already added.
    /// </summary>
    private async Task LoadStripeData(
        BillingOverviewDto result,
        string stripeCustomerId,
        CancellationToken cancellationToken)
    {
        try
        {
            // Load payment methods
            var paymentMethods = await _stripeService.ListPaymentMethodsAsync(stripeCustomerId, cancellationToken);
            // The customer is fetched only when a payment method list came back; its
            // invoice-settings default payment method ID marks which entry is the default.
            if (paymentMethods is not null)
            {
                var customer = await _stripeService.GetCustomerAsync(stripeCustomerId, cancellationToken) as Stripe.Customer;
                var defaultPmId = customer?.InvoiceSettings?.DefaultPaymentMethodId;

                foreach (var pm in paymentMethods)
                {
                    // Entries that are not Stripe.PaymentMethod are skipped. A method without card
                    // details gets empty brand and last4 and null expiry.
                    if (pm is Stripe.PaymentMethod stripePm)
                    {
                        result.PaymentMethods.Add(new StripePaymentMethodDto
                        {
                            Id = stripePm.Id,
                            Type = stripePm.Type,
                            Brand = stripePm.Card?.Brand ?? string.Empty,
                            Last4 = stripePm.Card?.Last4 ?? string.Empty,
                            ExpMonth = stripePm.Card?.ExpMonth != null ? (int?)stripePm.Card.ExpMonth : null,
                            ExpYear = stripePm.Card?.ExpYear != null ? (int?)stripePm.Card.ExpYear : null,
                            IsDefault = stripePm.Id == defaultPmId
                        });
                    }
                }
            }

            // Load invoices
            var invoices = await _stripeService.ListInvoicesAsync(stripeCustomerId, 10, cancellationToken);
            // The service is asked for 10 invoices, and entries that are not Stripe.Invoice are
            // skipped. Missing values fall back to "Subscription" for the description, "unknown"
            // for status and "usd" for currency.
            if (invoices is not null)
            {
                foreach (var invoice in invoices)
                {
                    if (invoice is Stripe.Invoice stripeInvoice)
                    {
                        result.Invoices.Add(new StripeInvoiceDto
                        {
                            Id = stripeInvoice.Id,
                            CreatedAt = stripeInvoice.Created,
                            Description = stripeInvoice.Lines?.Data?.FirstOrDefault()?.Description ?? "Subscription",
                            AmountDueCents = stripeInvoice.AmountDue,
                            AmountPaidCents = stripeInvoice.AmountPaid,
                            Status = stripeInvoice.Status ?? "unknown",
                            PdfUrl = stripeInvoice.InvoicePdf,
                            Currency = stripeInvoice.Currency ?? "usd"
                        });
                    }
                }
            }
        }
        catch (StripeException ex)
        {
            // The error is logged as a warning and not rethrown, so HandleAsync still returns
            // Success with the Stripe lists partly or fully empty.
            _logger.LogWarning(ex, "Error loading Stripe data for customer {CustomerId}", stripeCustomerId);
        }
    }
}
