/*
 * Defines the input for buying a listing outright and its result, which carries either a
 * transaction id, checkout URL and price, or an error message, built through two factory methods.
 */
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Marketplace;

public class BuyNowCommand : ICommand<Result<BuyNowResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid ListingId { get; set; }
    public Guid BuyerId { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
}

public class BuyNowResult
{
    public bool Success { get; set; }
    public Guid? TransactionId { get; set; }
    public string? CheckoutUrl { get; set; }
    public string? ErrorMessage { get; set; }
    public int? PriceCents { get; set; }
    public string? SellerStripeAccountId { get; set; }

    /// <summary>
    /// SellerStripeAccountId defaults to null, so callers that omit it get a successful result with
    /// no seller account.
    /// </summary>
    public static BuyNowResult Succeeded(Guid transactionId, string checkoutUrl, int priceCents, string? sellerStripeAccountId = null)
    {
        return new BuyNowResult
        {
            Success = true,
            TransactionId = transactionId,
            CheckoutUrl = checkoutUrl,
            PriceCents = priceCents,
            SellerStripeAccountId = sellerStripeAccountId
        };
    }

    /// <summary>
    /// Every success field is left null, so Success false is the only marker callers need to check.
    /// </summary>
    public static BuyNowResult Failed(string error)
    {
        return new BuyNowResult { Success = false, ErrorMessage = error };
    }
}
