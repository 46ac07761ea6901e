/*
 * Declares the Stripe contract the application calls for customers, subscriptions, payment
 * methods, invoices, checkout, coupons, gift purchases, webhook events, Connect accounts and
 * refunds. Most create methods return a Stripe ID as a string, and most other methods take such
 * IDs back as string parameters. Several getters return object or List<object>, so no Stripe SDK
 * type appears in this interface and callers must cast. Every method except ConstructEventAsync
 * accepts an optional CancellationToken.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for interacting with Stripe API
/// </summary>
public interface IStripeService
{
    // Customer Management
    Task<string> CreateCustomerAsync(string email, string name, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Email, name and metadata each default to null, so a caller may pass only the customer ID and
    /// the fields it wants to send.
    /// </summary>
    Task UpdateCustomerAsync(string customerId, string? email = null, string? name = null, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns object, so a caller needing customer fields must cast to the concrete type the
    /// implementation returns.
    /// </summary>
    Task<object> GetCustomerAsync(string customerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a bare Task, so the caller gets no result to inspect.
    /// </summary>
    Task DeleteCustomerAsync(string customerId, CancellationToken cancellationToken = default);

    // Subscription Management
    Task<string> CreateSubscriptionAsync(string customerId, string priceId, string? couponId = null, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns object, like GetCustomerAsync, so callers cast before reading subscription fields.
    /// </summary>
    Task<object> GetSubscriptionAsync(string subscriptionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Immediately defaults to false, so omitting it selects the non-immediate form of
    /// cancellation.
    /// </summary>
    Task CancelSubscriptionAsync(string subscriptionId, bool immediately = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// PriceId and metadata are both optional, so one call can change the price, the metadata, or
    /// both.
    /// </summary>
    Task UpdateSubscriptionAsync(string subscriptionId, string? priceId = null, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the other subscription calls, this one and RetryFailedPaymentAsync report the outcome
    /// as a bool.
    /// </summary>
    Task<bool> RenewSubscriptionAsync(string subscriptionId, CancellationToken cancellationToken = default);
    Task<bool> RetryFailedPaymentAsync(string subscriptionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// ResumeAt is nullable and defaults to null, so a pause need not carry a resume time.
    /// </summary>
    Task PauseSubscriptionAsync(string subscriptionId, DateTime? resumeAt = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes only the subscription ID; any resume time was supplied earlier to
    /// PauseSubscriptionAsync.
    /// </summary>
    Task ResumeSubscriptionAsync(string subscriptionId, CancellationToken cancellationToken = default);

    // Payment Methods
    Task<string> CreateSetupIntentAsync(string customerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Amount is a long here, and CreateRefundAsync also takes a long, while
    /// CreateMarketplaceCheckoutSessionAsync takes decimal amounts.
    /// </summary>
    Task<string> CreatePaymentIntentAsync(long amount, string currency, string customerId, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns object; the caller casts it to read the attached payment method.
    /// </summary>
    Task<object> AttachPaymentMethodAsync(string paymentMethodId, string customerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Each list element is an object that the caller must cast.
    /// </summary>
    Task<List<object>> ListPaymentMethodsAsync(string customerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes customerId first and paymentMethodId second, which is the reverse of
    /// AttachPaymentMethodAsync.
    /// </summary>
    Task SetDefaultPaymentMethodAsync(string customerId, string paymentMethodId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes only the payment method ID, with no customer ID.
    /// </summary>
    Task DetachPaymentMethodAsync(string paymentMethodId, CancellationToken cancellationToken = default);

    // Invoices
    Task<List<object>> ListInvoicesAsync(string customerId, int limit = 20, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the PDF link as a plain string, not the invoice itself.
    /// </summary>
    Task<string> GetInvoicePdfUrlAsync(string invoiceId, CancellationToken cancellationToken = default);

    // Checkout
    /// <summary>
    /// Create a Stripe Checkout session for subscription
    /// </summary>
    Task<string> CreateCheckoutSessionAsync(
        string? customerId,
        string priceId,
        string successUrl,
        string cancelUrl,
        Dictionary<string, string>? metadata = null,
        CancellationToken cancellationToken = default);

    // Coupons & Discounts
    Task<string> CreateCouponAsync(decimal percentOff, string duration, string name, int? durationInMonths = null, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// MaxRedemptions is a required int, so every promotion code created here carries a redemption
    /// cap.
    /// </summary>
    Task<string> CreatePromotionCodeAsync(string couponId, string code, int maxRedemptions, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reports only a bool; GetPromotionCodeAsync returns the code's details instead.
    /// </summary>
    Task<bool> ValidatePromotionCodeAsync(string code, CancellationToken cancellationToken = default);
    /// <summary>
    /// Looks the promotion up by its customer-facing code string rather than by a Stripe ID, and
    /// returns object.
    /// </summary>
    Task<object> GetPromotionCodeAsync(string code, CancellationToken cancellationToken = default);

    // Gift Subscriptions
    Task<string> CreateGiftCheckoutSessionAsync(Guid purchaserId, string recipientEmail, Guid tierId, string billingInterval, int durationMonths, string? promoCode = null, CancellationToken cancellationToken = default);

    // Webhook Validation
    Task<object> ConstructEventAsync(string json, string signature);

    // Stripe Connect (for Marketplace)
    /// <summary>
    /// Create a connected account for marketplace deal
    /// </summary>
    Task<string> CreateConnectedAccountAsync(string email, string businessName, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Create account link for onboarding
    /// </summary>
    Task<string> CreateAccountLinkAsync(string connectedAccountId, string returnUrl, string refreshUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Create marketplace checkout session with platform fee
    /// </summary>
    Task<string> CreateMarketplaceCheckoutSessionAsync(string connectedAccountId, decimal amount, decimal platformFee, string currency, string successUrl, string cancelUrl, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get payment intent ID from checkout session
    /// </summary>
    Task<string?> GetPaymentIntentFromSessionAsync(string sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get connected account details
    /// </summary>
    Task<object> GetConnectedAccountAsync(string connectedAccountId, CancellationToken cancellationToken = default);

    // Refunds (for Marketplace disputes)
    Task<string> CreateRefundAsync(string paymentIntentId, long amountCents, string? reason, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default);
}
