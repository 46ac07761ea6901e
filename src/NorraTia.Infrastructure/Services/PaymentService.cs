/*
 * Creates Stripe payment intents for equipment purchases, late fees and loan origination fees, and
 * works out a user's outstanding balance from open Stripe invoices plus pending local records.
 * Each public method first finds the user by the string form of its Guid, then finds the Stripe
 * customer through the primary organization's subscription, or creates a new customer when there
 * is none. Amounts come in as decimal dollars and go to Stripe as whole cents, and the balance
 * path converts cents back to dollars. Only the late fee path writes to the database, adding a
 * LoanPayment after Stripe has created the intent. Every public method catches all exceptions and
 * returns a Result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using Stripe;
using NorraTia.Infrastructure.Data;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for handling payment-related operations
/// Orchestrates between Stripe service and domain operations
/// </summary>
public class PaymentService : IPaymentService
{
    /// <summary>
    /// Used only to create a Stripe customer when no subscription is found; payment intents,
    /// subscriptions and invoices are reached through Stripe SDK services directly.
    /// </summary>
    private readonly IStripeService _stripeService;
    private readonly TenantDbContext _context;
    private readonly ILogger<PaymentService> _logger;
    private readonly PaymentIntentService _paymentIntentService;
    private readonly BalanceTransactionService _balanceService;

    public PaymentService(
        IStripeService stripeService,
        TenantDbContext context,
        ILogger<PaymentService> logger)
    {
        _stripeService = stripeService;
        _context = context;
        _logger = logger;
        // Built with the parameterless Stripe constructor, so it uses Stripe's global client
        // configuration and nothing injected into this class.
        _paymentIntentService = new PaymentIntentService();
        _balanceService = new BalanceTransactionService();
    }

    /// <summary>
    /// Process payment for equipment purchase
    /// </summary>
    public async Task<Result<string>> ProcessPurchaseAsync(
        string userId,
        decimal amount,
        string description,
        CancellationToken cancellationToken = default)
    {
        // All lookups and Stripe calls run inside this try, so callers always get a Result and
        // never an exception from this method.
        try
        {
            // userId is compared with the user's Id converted to string, so a userId in any other
            // textual form finds no user and the method returns "User not found".
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id.ToString() == userId, cancellationToken);
            if (user == null)
            {
                return Result<string>.Failure("User not found");
            }

            // Get or create Stripe customer
            var subscription = await GetPrimaryOrganizationSubscriptionAsync(user.Id, cancellationToken);

            // The customer comes from the Stripe subscription when one exists. Otherwise a new
            // Stripe customer is created on every call, so repeated purchases by a user whose
            // primary organization has no subscription each get a separate customer.
            string customerId;
            if (subscription != null && !string.IsNullOrEmpty(subscription.StripeSubscriptionId))
            {
                var subscriptionService = new Stripe.SubscriptionService();
                // The customer id is read from Stripe's copy of the subscription, not from the
                // local row, which costs one extra Stripe request on every call.
                var stripeSubscription = await subscriptionService.GetAsync(subscription.StripeSubscriptionId, cancellationToken: cancellationToken);
                customerId = stripeSubscription.CustomerId;
            }
            else
            {
                // The customer name falls back from display name to email, and to the literal
                // "Customer" when both are null.
                customerId = await _stripeService.CreateCustomerAsync(
                    user.Email,
                    user.DisplayName ?? user.Email ?? "Customer");
            }

            // Create payment intent
            var amountInCents = (long)(amount * 100);
            // The cents value above is amount times 100 cast to long, which drops any fraction:
            // 19.99 gives 1999 and 19.999 also gives 1999. The metadata key "type" is "purchase"
            // here, "late_fee" and "loan_fee" in the other methods, so intents can be told apart
            // in Stripe.
            var metadata = new Dictionary<string, string>
            {
                { "userId", userId },
                { "description", description },
                { "type", "purchase" }
            };

            // The intent is only created, not confirmed, so no money moves until the client
            // confirms it using the returned id; automatic payment methods let Stripe offer the
            // methods that are enabled for the account.
            var options = new PaymentIntentCreateOptions
            {
                Amount = amountInCents,
                Currency = "usd",
                Customer = customerId,
                Description = description,
                Metadata = metadata,
                AutomaticPaymentMethods = new PaymentIntentAutomaticPaymentMethodsOptions
                {
                    Enabled = true
                }
            };

            var paymentIntent = await _paymentIntentService.CreateAsync(
                options, cancellationToken: cancellationToken);

            _logger.LogInformation(
                "Created payment intent {PaymentIntentId} for user {UserId} amount {Amount}",
                paymentIntent.Id, userId, amount);

            // Only the intent id is returned; the amount and customer stay in Stripe.
            return Result<string>.Success(paymentIntent.Id);
        }
        catch (StripeException stripeEx)
        {
            _logger.LogError(stripeEx, "Stripe error processing purchase for user {UserId}", userId);
            // Stripe's own error message is passed to the caller, while the generic catch below
            // returns fixed text.
            return Result<string>.Failure($"Payment processing error: {stripeEx.Message}");
        }
        catch (Exception ex)
        {
            // A cancelled token raises an exception that lands here, so cancellation also comes
            // back as this Failure rather than being thrown.
            _logger.LogError(ex, "Error processing purchase for user {UserId}", userId);
            return Result<string>.Failure("An error occurred processing your payment");
        }
    }

    /// <summary>
    /// Process late fee payment for an equipment loan
    /// </summary>
    public async Task<Result<string>> ProcessLateFeeAsync(
        string userId,
        decimal amount,
        Guid loanId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id.ToString() == userId, cancellationToken);
            if (user == null)
            {
                return Result<string>.Failure("User not found");
            }

            // Get or create Stripe customer
            var subscription = await GetPrimaryOrganizationSubscriptionAsync(user.Id, cancellationToken);

            string customerId;
            // Same customer resolution as the purchase path, including a new Stripe customer on
            // every call when no subscription is found.
            if (subscription != null && !string.IsNullOrEmpty(subscription.StripeSubscriptionId))
            {
                var subscriptionService = new Stripe.SubscriptionService();
                var stripeSubscription = await subscriptionService.GetAsync(subscription.StripeSubscriptionId, cancellationToken: cancellationToken);
                customerId = stripeSubscription.CustomerId;
            }
            else
            {
                customerId = await _stripeService.CreateCustomerAsync(
                    user.Email,
                    user.DisplayName ?? user.Email ?? "Customer");
            }

            // Create payment intent
            var amountInCents = (long)(amount * 100);
            // Metadata and description use only the loan id, and the loan is read only after the
            // intent exists, so a loanId that matches no loan still gets an intent.
            var metadata = new Dictionary<string, string>
            {
                { "userId", userId },
                { "loanId", loanId.ToString() },
                { "type", "late_fee" },
                { "description", $"Late fee for loan {loanId}" }
            };

            var options = new PaymentIntentCreateOptions
            {
                Amount = amountInCents,
                Currency = "usd",
                Customer = customerId,
                Description = $"Late fee for loan {loanId}",
                Metadata = metadata,
                AutomaticPaymentMethods = new PaymentIntentAutomaticPaymentMethodsOptions
                {
                    Enabled = true
                }
            };

            var paymentIntent = await _paymentIntentService.CreateAsync(
                options, cancellationToken: cancellationToken);

            // Record payment in local database for tracking
            var loan = await _context.Set<EquipmentLoan>()
                .FirstOrDefaultAsync(l => l.Id == loanId, cancellationToken);

            // When no loan matches, nothing is written but the method still returns Success with
            // the intent id.
            if (loan != null)
            {
                // Create LoanPayment record to track this payment
                var payment = LoanPayment.Create(
                    loan.OrganizationId,
                    loanId,
                    user.Id,
                    LoanPaymentType.LateFee,
                    amount,
                    $"Late fee for loan {loanId}",
                    loan.DueDate,
                    loan.DaysOverdue);

                // Storing the intent id on the LoanPayment links the Stripe charge to the local
                // record.
                payment.RecordPaymentIntent(paymentIntent.Id);
                _context.Set<LoanPayment>().Add(payment);
                // The Stripe intent already exists at this point, so if saving fails the outer
                // catch returns Failure while the intent stays in Stripe with no local record.
                await _context.SaveChangesAsync(cancellationToken);

                _logger.LogInformation(
                    "Created LoanPayment record {PaymentId} for late fee",
                    payment.Id);
            }

            _logger.LogInformation(
                "Created late fee payment intent {PaymentIntentId} for loan {LoanId} amount {Amount}",
                paymentIntent.Id, loanId, amount);

            return Result<string>.Success(paymentIntent.Id);
        }
        catch (StripeException stripeEx)
        {
            _logger.LogError(stripeEx, "Stripe error processing late fee for loan {LoanId}", loanId);
            return Result<string>.Failure($"Payment processing error: {stripeEx.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing late fee for loan {LoanId}", loanId);
            return Result<string>.Failure("An error occurred processing the late fee");
        }
    }

    /// <summary>
    /// Process loan origination fee payment for an equipment loan
    /// </summary>
    public async Task<Result<string>> ProcessLoanFeeAsync(
        string userId,
        decimal amount,
        Guid loanId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id.ToString() == userId, cancellationToken);
            if (user == null)
            {
                return Result<string>.Failure("User not found");
            }

            // Get or create Stripe customer
            var subscription = await GetPrimaryOrganizationSubscriptionAsync(user.Id, cancellationToken);

            string customerId;
            // Same customer resolution as the other two payment paths.
            if (subscription != null && !string.IsNullOrEmpty(subscription.StripeSubscriptionId))
            {
                var subscriptionService = new Stripe.SubscriptionService();
                var stripeSubscription = await subscriptionService.GetAsync(subscription.StripeSubscriptionId, cancellationToken: cancellationToken);
                customerId = stripeSubscription.CustomerId;
            }
            else
            {
                customerId = await _stripeService.CreateCustomerAsync(
                    user.Email,
                    user.DisplayName ?? user.Email ?? "Customer");
            }

            // Create payment intent
            var amountInCents = (long)(amount * 100);
            // Unlike the late fee path, the loan is never read and no LoanPayment is written; the
            // fee is recorded only by the Stripe intent and its metadata.
            var metadata = new Dictionary<string, string>
            {
                { "userId", userId },
                { "loanId", loanId.ToString() },
                { "type", "loan_fee" },
                { "description", $"Loan origination fee for loan {loanId}" }
            };

            var options = new PaymentIntentCreateOptions
            {
                Amount = amountInCents,
                Currency = "usd",
                Customer = customerId,
                Description = $"Loan origination fee for loan {loanId}",
                Metadata = metadata,
                AutomaticPaymentMethods = new PaymentIntentAutomaticPaymentMethodsOptions
                {
                    Enabled = true
                }
            };

            var paymentIntent = await _paymentIntentService.CreateAsync(
                options, cancellationToken: cancellationToken);

            _logger.LogInformation(
                "Created loan fee payment intent {PaymentIntentId} for loan {LoanId} amount {Amount}",
                paymentIntent.Id, loanId, amount);

            return Result<string>.Success(paymentIntent.Id);
        }
        catch (StripeException stripeEx)
        {
            _logger.LogError(stripeEx, "Stripe error processing loan fee for loan {LoanId}", loanId);
            return Result<string>.Failure($"Payment processing error: {stripeEx.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing loan fee for loan {LoanId}", loanId);
            return Result<string>.Failure("An error occurred processing the loan fee");
        }
    }

    /// <summary>
    /// Get outstanding balance for a customer
    /// Aggregates outstanding invoice amounts from Stripe across all subscriptions,
    /// pending loan payments, and marketplace purchases.
    /// </summary>
    public async Task<Result<decimal>> GetOutstandingBalanceAsync(
        string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // An unknown user gives a Failure, not a zero balance.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id.ToString() == userId, cancellationToken);
            if (user == null)
            {
                return Result<decimal>.Failure("User not found");
            }

            // Running total in dollars; each source below is converted to dollars before it is
            // added.
            decimal outstandingBalance = 0m;

            // Get organization subscription for Stripe customer ID
            var subscription = await GetPrimaryOrganizationSubscriptionAsync(user.Id, cancellationToken);

            // Open Stripe invoices are included only when the user's primary organization has a
            // subscription with a Stripe id. Otherwise only the local loan payments and marketplace
            // purchases are counted.
            if (subscription != null && !string.IsNullOrEmpty(subscription.StripeSubscriptionId))
            {
                // Retrieve Stripe customer to get customer ID
                var subscriptionService = new Stripe.SubscriptionService();
                // The open invoices are listed by customer, so the customer id is first read from
                // the Stripe subscription.
                var stripeSubscription = await subscriptionService.GetAsync(subscription.StripeSubscriptionId, cancellationToken: cancellationToken);

                // Get all open invoices for the customer from Stripe
                var invoiceService = new InvoiceService();
                var invoiceListOptions = new InvoiceListOptions
                {
                    Customer = stripeSubscription.CustomerId,
                    Status = "open" // Only outstanding/unpaid invoices
                };
                // A single page is requested, so at most 100 open invoices are summed and any
                // beyond that are not counted.
                invoiceListOptions.Limit = 100;
                var invoices = await invoiceService.ListAsync(invoiceListOptions, cancellationToken: cancellationToken);

                // Calculate total unpaid amount from Stripe invoices
                foreach (var invoice in invoices)
                {
                    // AmountRemaining is the amount still owed (total - paid)
                    // Stripe uses cents, so we divide by 100
                    outstandingBalance += (decimal)invoice.AmountRemaining / 100m;
                }
            }

            // Also include pending loan payments (fees) in the balance
            var pendingLoanPayments = await _context.Set<LoanPayment>()
                .Where(p => p.PayerId == user.Id &&
                           (p.Status == PaymentStatus.Pending ||
                            p.Status == PaymentStatus.PartiallyPaid))
                .SumAsync(p => p.Amount, cancellationToken);

            // Pending and partially paid loan payments add their full Amount, as is, with no
            // division by 100, since Amount already holds dollars (the late fee path stores the
            // same decimal it sends to Stripe).
            outstandingBalance += pendingLoanPayments;

            // Also include pending marketplace purchases
            var pendingMarketplacePurchases = await _context.Set<MarketplacePurchase>()
                .Where(mp => mp.BuyerId == user.Id && mp.Status == PurchaseStatus.Pending)
                .SumAsync(mp => mp.TotalAmountCents, cancellationToken);

            // Marketplace totals are stored in cents: a sum of 4999 adds 49.99.
            var pendingMarketplaceAmount = (decimal)pendingMarketplacePurchases / 100m;
            outstandingBalance += pendingMarketplaceAmount;

            // The Stripe part is not kept on its own but found by subtraction: invoices 12.50,
            // loans 30.00 and marketplace 49.99 give a total of 92.49, and the logged Stripe part
            // is 92.49 - 30.00 - 49.99 = 12.50.
            _logger.LogInformation(
                "Retrieved outstanding balance {Balance} for user {UserId} (Stripe: {StripeBalance}, Loans: {LoanBalance}, Marketplace: {MarketplaceBalance})",
                outstandingBalance, userId, outstandingBalance - pendingLoanPayments - pendingMarketplaceAmount, pendingLoanPayments, pendingMarketplaceAmount);

            // With no subscription, no pending loan payments and no pending purchases, this is
            // Success with 0.
            return Result<decimal>.Success(outstandingBalance);
        }
        catch (StripeException stripeEx)
        {
            _logger.LogError(stripeEx, "Stripe error retrieving balance for user {UserId}", userId);
            // As in the payment paths, Stripe's message goes to the caller, while other errors get
            // fixed text below.
            return Result<decimal>.Failure($"Error retrieving balance: {stripeEx.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving outstanding balance for user {UserId}", userId);
            return Result<decimal>.Failure("An error occurred retrieving your balance");
        }
    }

    /// <summary>
    /// The Stripe subscription of the user's primary organization, whose customer the user's
    /// payments and balance go through.
    /// </summary>
    private Task<OrganizationSubscription?> GetPrimaryOrganizationSubscriptionAsync(Guid userId, CancellationToken cancellationToken) =>
        _context.OrganizationSubscriptions
            .Where(s => _context.OrganizationMemberships.Any(m => m.UserId == userId && m.IsPrimary && m.OrganizationId == s.OrganizationId) && s.StripeSubscriptionId != null)
            .FirstOrDefaultAsync(cancellationToken);
}
