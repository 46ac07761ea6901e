/*
 * Creates a subscription for the current tenant's organization. It checks that the plan is active,
 * that no Active or Trial subscription exists, and that the organization can be loaded. It then
 * works out the trial length and adds a new subscription entity to the context. Plans with a
 * monthly price go through Stripe: with no saved payment method it returns a checkout session URL,
 * otherwise it creates the Stripe subscription at once. Plans without a price are only saved. Any
 * exception is logged and rethrown, and nothing is saved if it fails before a SaveChangesAsync
 * call.
 */
using System.Diagnostics;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Subscriptions;

/// <summary>
/// Command handler for creating a subscription
/// </summary>
public class CreateSubscriptionCommandHandler : ICommandHandler<CreateSubscriptionCommand, CreateSubscriptionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<CreateSubscriptionCommandHandler> _logger;
    /// <summary>
    /// Read only to resolve the public base URL used in the checkout success and cancel links.
    /// </summary>
    private readonly IConfiguration _configuration;

    public CreateSubscriptionCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<CreateSubscriptionCommandHandler> logger,
        IConfiguration configuration)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
        _configuration = configuration;
    }

    public async Task<CreateSubscriptionResult> HandleAsync(CreateSubscriptionCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Get the subscription plan
            var plan = await _context.SubscriptionPlans
                .FirstOrDefaultAsync(p => p.Id == command.PlanId && p.IsActive, cancellationToken);

            // A plan that exists but is inactive is rejected the same way as a missing plan,
            // because the query above filters on IsActive.
            if (plan == null)
            {
                throw new InvalidOperationException("Invalid or inactive subscription plan");
            }

            // Check if organization already has an active subscription
            var existingSubscription = await _context.OrganizationSubscriptions
                .Where(s => s.Status == SubscriptionStatus.Active || s.Status == SubscriptionStatus.Trial)
                .FirstOrDefaultAsync(cancellationToken);

            // The lookup filters only on Active or Trial status, so any such row it returns blocks
            // a new subscription.
            if (existingSubscription != null)
            {
                throw new InvalidOperationException("Organization already has an active subscription. Please cancel or upgrade the existing subscription.");
            }

            // Get the organization
            var organizationId = _context.CurrentTenantId;
            // CurrentTenantId is nullable, and without a value there is no organization to attach
            // the subscription to.
            if (!organizationId.HasValue)
            {
                throw new InvalidOperationException("No organization context");
            }

            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId.Value, cancellationToken);

            if (organization == null)
            {
                throw new InvalidOperationException("Organization not found");
            }

            // Check if organization has payment methods
            bool hasPaymentMethod = false;
            if (!string.IsNullOrEmpty(organization.StripeCustomerId))
            {
                var paymentMethods = await _stripeService.ListPaymentMethodsAsync(organization.StripeCustomerId, cancellationToken);
                // Any listed payment method counts. If the organization has no Stripe customer id,
                // Stripe is not called and this stays false, which sends priced plans to checkout.
                hasPaymentMethod = paymentMethods.Any();
            }

            // Determine trial period
            int planTrialDays = plan.PlanType == PlanType.Paid ?
                                plan.TrialDurationDays.GetValueOrDefault() : 0;
            // For Paid plans a requested trial is capped by the plan's own trial length. With 30
            // requested and TrialDurationDays 14, Min gives 14. If TrialDurationDays is null the
            // cap is 0, so there is no trial. For other plan types a positive request is used as
            // is. A zero or negative request falls back to the plan value, which is always 0 for
            // non-Paid plans.
            int trialDays = command.TrialDays > 0 ?
                            (plan.PlanType == PlanType.Paid ? Math.Min(command.TrialDays, planTrialDays) : command.TrialDays) :
                            planTrialDays;

            // Null means no trial, and the final message checks this value to pick its wording.
            DateTime? trialEndDate = trialDays > 0 ? DateTime.UtcNow.AddDays(trialDays) : null;

            // Create the subscription
            var subscription = OrganizationSubscription.Create(
                organizationId.Value,
                plan.Id,
                command.BillingInterval,
                trialEndDate,
                plan.PlanType
            );

            // This only tracks the entity. It is written by one of the SaveChangesAsync calls
            // below, so a Stripe call that throws before then leaves no saved subscription.
            _context.OrganizationSubscriptions.Add(subscription);

            // If organization doesn't have payment method, force checkout session
            if (!hasPaymentMethod && plan.MonthlyPriceCents > 0)
            {
                // Get the appropriate Stripe price
                var priceId = command.BillingInterval == BillingInterval.Monthly ?
                    plan.StripeMonthlyPriceId : plan.StripeAnnualPriceId;

                if (string.IsNullOrEmpty(priceId))
                {
                    throw new InvalidOperationException("Stripe price ID not configured for this plan");
                }

                // Ensure Stripe customer exists
                if (string.IsNullOrEmpty(organization.StripeCustomerId))
                {
                    // A Stripe customer cannot be created without an email, so a null Email stops
                    // the flow here.
                    var emailForStripe = organization.Email
                        ?? throw new InvalidOperationException("Organization must have an email address to create a subscription.");
                    var stripeCustomerId = await _stripeService.CreateCustomerAsync(
                        emailForStripe,
                        organization.Name,
                        new Dictionary<string, string>
                        {
                            { "OrganizationId", organizationId.Value.ToString() },
                            { "SubscriptionId", subscription.Id.ToString() }
                        },
                        cancellationToken);
                    // The new customer id goes on the tracked organization and is saved together
                    // with the subscription at the save below.
                    organization.SetStripeCustomerId(stripeCustomerId);
                }

                // The base URL is tried from the BaseUrl key, then App:PublicBaseUrl, then the
                // APP_PUBLIC_BASE_URL environment variable. A localhost URL is used only when a
                // debugger is attached. Otherwise the handler throws.
                var baseUrl = _configuration["BaseUrl"]
                              ?? _configuration["App:PublicBaseUrl"]
                              ?? Environment.GetEnvironmentVariable("APP_PUBLIC_BASE_URL")
                              ?? (Debugger.IsAttached ? "https://localhost:7180" : throw new InvalidOperationException("BaseUrl not configured."));
                if (!baseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Configured BaseUrl must include scheme (http/https).");
                }

                // Create Stripe checkout session
                var checkoutUrl = await _stripeService.CreateCheckoutSessionAsync(
                    organization.StripeCustomerId ?? throw new InvalidOperationException("Organization must have a Stripe customer ID"),
                    priceId,
                    $"{baseUrl}/subscription/success?session_id={{CHECKOUT_SESSION_ID}}",
                    $"{baseUrl}/subscription/cancelled",
                    new Dictionary<string, string>
                    {
                        { "OrganizationId", organizationId.Value.ToString() },
                        { "SubscriptionId", subscription.Id.ToString() },
                        { "PlanId", plan.Id.ToString() }
                    },
                    cancellationToken);

                // The subscription is saved in the state Create gave it, and its Id travels in the
                // checkout metadata.
                await _context.SaveChangesAsync(cancellationToken);

                // RequiresPaymentMethod true tells the caller to send the user to CheckoutUrl
                // instead of treating the subscription as complete.
                return new CreateSubscriptionResult
                {
                    SubscriptionId = subscription.Id,
                    RequiresPaymentMethod = true,
                    CheckoutUrl = checkoutUrl,
                    Message = "Redirecting to payment..."
                };
            }

            // Organization has payment method - create subscription directly
            if (plan.MonthlyPriceCents > 0)
            {
                // Get the appropriate Stripe price
                var priceId = command.BillingInterval == BillingInterval.Monthly ?
                    plan.StripeMonthlyPriceId : plan.StripeAnnualPriceId;

                // This is the direct path, reached only when a payment method already exists. It
                // still needs a price id for the chosen billing interval.
                if (string.IsNullOrWhiteSpace(priceId))
                {
                    throw new InvalidOperationException("Stripe price ID not configured for this plan");
                }

                // This path has no checkout fallback, so a missing customer id is an error here.
                if (string.IsNullOrWhiteSpace(organization.StripeCustomerId))
                {
                    throw new InvalidOperationException("Organization is missing a Stripe customer id; cannot create subscription without checkout session.");
                }

                // Create Stripe subscription
                var stripeSubscriptionId = await _stripeService.CreateSubscriptionAsync(
                    organization.StripeCustomerId,
                    priceId,
                    null, // Use default payment method
                    new Dictionary<string, string>
                    {
                        { "OrganizationId", organizationId.Value.ToString() },
                        { "SubscriptionId", subscription.Id.ToString() },
                        { "PlanId", plan.Id.ToString() }
                    },
                    cancellationToken);

                // Update subscription with Stripe ID
                if (subscription.Status != SubscriptionStatus.Trial)
                {
                    // A non-trial subscription is activated with the Stripe id. A trial keeps
                    // Trial status and only records the id.
                    subscription.Activate(stripeSubscriptionId);
                }
                else
                {
                    subscription.SetStripeSubscriptionId(stripeSubscriptionId);
                }
            }

            // For plans whose monthly price is not above zero, this is the only persistence,
            // because no Stripe call is made.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created subscription {SubscriptionId} for organization {OrganizationId} with plan {PlanId}",
                subscription.Id, organizationId.Value, plan.Id);

            // trialDays is the value computed above, so a capped trial reports the capped number
            // of days.
            return new CreateSubscriptionResult
            {
                SubscriptionId = subscription.Id,
                RequiresPaymentMethod = false,
                Message = trialEndDate.HasValue ?
                    $"Subscription created with {trialDays}-day free trial!" :
                    "Subscription created successfully!"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating subscription");
            // A bare throw rethrows the original exception with its stack trace, so callers still
            // see the specific failure.
            throw;
        }
    }
}
