/*
 * Returns the payment methods of the current organization. It reads the organization's Stripe
 * customer id from the database, then asks Stripe for that customer's payment methods and for the
 * customer record holding the default. Each Stripe payment method is mapped to a flat DTO, and the
 * one whose id equals the customer's default is flagged. A missing organization, a missing
 * customer id or a Stripe error each yield an empty list. A missing tenant id throws instead.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Payments;

/// <summary>
/// Query to get all payment methods for the current organization
/// </summary>
public class GetPaymentMethodsQueryHandler : IQueryHandler<GetPaymentMethodsQuery, PaymentMethodsDto>
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<GetPaymentMethodsQueryHandler> _logger;

    public GetPaymentMethodsQueryHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<GetPaymentMethodsQueryHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<PaymentMethodsDto> HandleAsync(GetPaymentMethodsQuery query, CancellationToken cancellationToken)
    {
        // This check sits outside the try block, so the InvalidOperationException reaches the
        // caller instead of becoming an empty result.
        var organizationId = _context.CurrentTenantId
            ?? throw new InvalidOperationException("No organization context");

        var organization = await _context.Organizations
            .FirstOrDefaultAsync(o => o.Id == organizationId && o.DeletedAt == null, cancellationToken);

        // A missing organization, or one with a DeletedAt value, takes this path too and returns
        // the same empty shape as an organization without a Stripe customer id.
        if (organization == null || string.IsNullOrEmpty(organization.StripeCustomerId))
        {
            _logger.LogWarning("Organization {OrganizationId} has no Stripe customer ID", organizationId);
            return new PaymentMethodsDto
            {
                OrganizationId = organizationId,
                PaymentMethods = new List<PaymentMethodDto>(),
                DefaultPaymentMethodId = null
            };
        }

        try
        {
            // The two Stripe calls run one after the other, and either can raise the
            // StripeException handled below.
            var stripePaymentMethods = await _stripeService.ListPaymentMethodsAsync(organization.StripeCustomerId, cancellationToken);
            // The customer comes back untyped and is cast with as, so if it is not a
            // Stripe.Customer the default id stays null.
            var stripeCustomer = await _stripeService.GetCustomerAsync(organization.StripeCustomerId, cancellationToken) as Stripe.Customer;
            var defaultPaymentMethodId = stripeCustomer?.InvoiceSettings?.DefaultPaymentMethod?.Id;

            // Items that are not Stripe.PaymentMethod are dropped. A method without card data gets
            // empty Brand and Last4 and 0 for ExpMonth and ExpYear, while the card's long expiry
            // values are narrowed to int.
            var paymentMethodDtos = stripePaymentMethods
                .OfType<Stripe.PaymentMethod>()
                .Select(pm => new PaymentMethodDto
                {
                    Id = pm.Id,
                    Type = pm.Type,
                    Brand = pm.Card?.Brand ?? string.Empty,
                    Last4 = pm.Card?.Last4 ?? string.Empty,
                    ExpMonth = (int)(pm.Card?.ExpMonth ?? 0),
                    ExpYear = (int)(pm.Card?.ExpYear ?? 0),
                    IsDefault = pm.Id == defaultPaymentMethodId,
                    CreatedAt = pm.Created
                })
                .ToList();

            return new PaymentMethodsDto
            {
                OrganizationId = organizationId,
                PaymentMethods = paymentMethodDtos,
                DefaultPaymentMethodId = defaultPaymentMethodId
            };
        }
        catch (Stripe.StripeException ex)
        {
            // Only Stripe errors are turned into an empty result here; database errors and other
            // exceptions propagate to the caller.
            _logger.LogError(ex, "Error retrieving payment methods from Stripe for organization {OrganizationId}", organizationId);
            return new PaymentMethodsDto
            {
                OrganizationId = organizationId,
                PaymentMethods = new List<PaymentMethodDto>(),
                DefaultPaymentMethodId = null
            };
        }
    }
}

/// <summary>
/// Holds the owning organization id along with the mapped methods. DefaultPaymentMethodId is null
/// whenever no default could be read.
/// </summary>
public class PaymentMethodsDto
{
    public Guid OrganizationId { get; set; }
    public List<PaymentMethodDto> PaymentMethods { get; set; } = new();
    public string? DefaultPaymentMethodId { get; set; }
}

public class PaymentMethodDto
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public string Last4 { get; set; } = string.Empty;
    public int ExpMonth { get; set; }
    public int ExpYear { get; set; }
    public bool IsDefault { get; set; }
    public DateTime CreatedAt { get; set; }
}
