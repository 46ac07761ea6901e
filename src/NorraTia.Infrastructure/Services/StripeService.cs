// Billing stand-in, NOT a Stripe client: billing is not rebuilt here, and this class calls no server.
// It answers UNPAID: no customer, payment method, subscription, checkout, charge, coupon, Connect
// account or refund ever comes into being; lists are empty, checks are false, and every other call
// fails with a StripeException (402), the failure the callers already handle. Nothing can be set paid.
using System.Net;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Stand-in for the Stripe billing service that refuses every billing act (see the file head).
/// </summary>
public class StripeService : IStripeService
{
    /// <summary>
    /// The single message is used both as the StripeError's Message and as the exception's own
    /// message, so a caller reading either one sees the same text.
    /// </summary>
    private const string Unpaid = "Billing is not available: no Stripe account is connected, so nothing is paid.";

    /// <summary>
    /// Returns an already-faulted task rather than throwing, so the StripeException (HTTP 402
    /// Payment Required, error code "billing_unavailable") surfaces only when the caller awaits the
    /// task, not at the call itself. A new exception object is built on each call.
    /// </summary>
    private static Task<T> Refused<T>() => Task.FromException<T>(
        new Stripe.StripeException(HttpStatusCode.PaymentRequired, new Stripe.StripeError { Code = "billing_unavailable", Message = Unpaid }, Unpaid));

    /// <summary>
    /// A faulted Task&lt;object&gt; is also a Task, so members with no result reuse the generic
    /// path and fault in the same way.
    /// </summary>
    private static Task Refused() => Refused<object>();

    /// <summary>
    /// Every customer operation faults, so no customer id ever comes back for later calls to use.
    /// </summary>
    public Task<string> CreateCustomerAsync(string email, string name, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default) => Refused<string>();
    public Task UpdateCustomerAsync(string customerId, string? email = null, string? name = null, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default) => Refused();
    public Task<object> GetCustomerAsync(string customerId, CancellationToken cancellationToken = default) => Refused<object>();
    public Task DeleteCustomerAsync(string customerId, CancellationToken cancellationToken = default) => Refused();

    /// <summary>
    /// Creating, reading, cancelling or changing a subscription faults whatever the arguments are,
    /// including the coupon and metadata.
    /// </summary>
    public Task<string> CreateSubscriptionAsync(string customerId, string priceId, string? couponId = null, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default) => Refused<string>();
    public Task<object> GetSubscriptionAsync(string subscriptionId, CancellationToken cancellationToken = default) => Refused<object>();
    public Task CancelSubscriptionAsync(string subscriptionId, bool immediately = false, CancellationToken cancellationToken = default) => Refused();
    public Task UpdateSubscriptionAsync(string subscriptionId, string? priceId = null, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default) => Refused();
    /// <summary>
    /// Renew and retry do not fault. They complete normally with false, so a caller that branches
    /// on the result takes the not-renewed path without needing to catch anything.
    /// </summary>
    public Task<bool> RenewSubscriptionAsync(string subscriptionId, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<bool> RetryFailedPaymentAsync(string subscriptionId, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task PauseSubscriptionAsync(string subscriptionId, DateTime? resumeAt = null, CancellationToken cancellationToken = default) => Refused();
    public Task ResumeSubscriptionAsync(string subscriptionId, CancellationToken cancellationToken = default) => Refused();

    /// <summary>
    /// Setup and payment intents fault for any amount, currency or customer, so no client secret or
    /// intent id is produced.
    /// </summary>
    public Task<string> CreateSetupIntentAsync(string customerId, CancellationToken cancellationToken = default) => Refused<string>();
    public Task<string> CreatePaymentIntentAsync(long amount, string currency, string customerId, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default) => Refused<string>();
    public Task<object> AttachPaymentMethodAsync(string paymentMethodId, string customerId, CancellationToken cancellationToken = default) => Refused<object>();
    /// <summary>
    /// Completes normally with a new empty list on each call, so no payment method is ever listed
    /// for any customer.
    /// </summary>
    public Task<List<object>> ListPaymentMethodsAsync(string customerId, CancellationToken cancellationToken = default) => Task.FromResult(new List<object>());
    public Task SetDefaultPaymentMethodAsync(string customerId, string paymentMethodId, CancellationToken cancellationToken = default) => Refused();
    public Task DetachPaymentMethodAsync(string paymentMethodId, CancellationToken cancellationToken = default) => Refused();

    /// <summary>
    /// The list is empty whatever the limit is, while asking for an invoice PDF faults.
    /// </summary>
    public Task<List<object>> ListInvoicesAsync(string customerId, int limit = 20, CancellationToken cancellationToken = default) => Task.FromResult(new List<object>());
    public Task<string> GetInvoicePdfUrlAsync(string invoiceId, CancellationToken cancellationToken = default) => Refused<string>();

    /// <summary>
    /// Checkout faults even when customerId is null, so no session URL is ever returned.
    /// </summary>
    public Task<string> CreateCheckoutSessionAsync(string? customerId, string priceId, string successUrl, string cancelUrl, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default) => Refused<string>();

    /// <summary>
    /// Creating coupons or promotion codes faults, so no code can exist to redeem later.
    /// </summary>
    public Task<string> CreateCouponAsync(decimal percentOff, string duration, string name, int? durationInMonths = null, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default) => Refused<string>();
    public Task<string> CreatePromotionCodeAsync(string couponId, string code, int maxRedemptions, CancellationToken cancellationToken = default) => Refused<string>();
    /// <summary>
    /// Every code is reported as invalid without throwing, including empty ones.
    /// </summary>
    public Task<bool> ValidatePromotionCodeAsync(string code, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<object> GetPromotionCodeAsync(string code, CancellationToken cancellationToken = default) => Refused<object>();

    /// <summary>
    /// Gift checkout faults for any tier, interval, duration or promo code.
    /// </summary>
    public Task<string> CreateGiftCheckoutSessionAsync(Guid purchaserId, string recipientEmail, Guid tierId, string billingInterval, int durationMonths, string? promoCode = null, CancellationToken cancellationToken = default) => Refused<string>();

    /// <summary>
    /// Every payload and signature pair faults, so no incoming event is ever turned into an event
    /// object.
    /// </summary>
    public Task<object> ConstructEventAsync(string json, string signature) => Refused<object>();

    /// <summary>
    /// Creating connected accounts, account links and marketplace checkouts all fault, so no
    /// platform fee is ever collected.
    /// </summary>
    public Task<string> CreateConnectedAccountAsync(string email, string businessName, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default) => Refused<string>();
    public Task<string> CreateAccountLinkAsync(string connectedAccountId, string returnUrl, string refreshUrl, CancellationToken cancellationToken = default) => Refused<string>();
    public Task<string> CreateMarketplaceCheckoutSessionAsync(string connectedAccountId, decimal amount, decimal platformFee, string currency, string successUrl, string cancelUrl, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default) => Refused<string>();
    /// <summary>
    /// Completes with null for any session id, meaning no payment intent is linked to it.
    /// </summary>
    public Task<string?> GetPaymentIntentFromSessionAsync(string sessionId, CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
    public Task<object> GetConnectedAccountAsync(string connectedAccountId, CancellationToken cancellationToken = default) => Refused<object>();

    /// <summary>
    /// Faults for any amount, so nothing is ever refunded.
    /// </summary>
    public Task<string> CreateRefundAsync(string paymentIntentId, long amountCents, string? reason, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default) => Refused<string>();
}
