using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Subscriptions;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Application;

/// <summary>
/// Subscribing to a paid plan through CreateSubscriptionCommandHandler when billing refuses (the
/// cloud root's StripeService, which answers unpaid), on the TenantDbContext (EF InMemory).
/// </summary>
public class CreateSubscriptionCommandTests
{
    [Fact]
    public async Task A_paid_plan_is_refused_by_billing_and_leaves_no_subscription_or_customer()
    {
        // A fresh database name per test keeps runs apart; reopening these same options later
        // reaches the same store.
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        var organization = Organization.Create("Cascade Sub Club", OrganizationType.Club, "club@example.org");
        var plan = SubscriptionPlan.Create("Hobbyist", "Monthly", SubscriptionTier.Hobbyist, PlanType.Paid, 999, new PlanFeatures());
        plan.SetStripePriceIds("price_monthly", "price_annual");
        context.AddRange(organization, plan);
        await context.SaveChangesAsync();
        // The tenant is set after the seed is saved, so the handler's reads run under this
        // organization.
        context.SetTenantId(organization.Id);
        var handler = new CreateSubscriptionCommandHandler(context, new StripeService(),
            NullLogger<CreateSubscriptionCommandHandler>.Instance, new ConfigurationBuilder().Build());

        // Billing answers unpaid here, so the handler must throw rather than return a result.
        await Assert.ThrowsAsync<Stripe.StripeException>(() => handler.HandleAsync(
            new CreateSubscriptionCommand { PlanId = plan.Id, BillingInterval = BillingInterval.Monthly }, CancellationToken.None));

        // A second context reads what was actually saved, not entities still tracked by the first
        // one.
        using var after = new TenantDbContext(options);
        after.SetTenantId(organization.Id);
        Assert.Empty(await after.OrganizationSubscriptions.ToListAsync());
        // The refusal must also leave the organization without a customer id.
        Assert.Null((await after.Organizations.SingleAsync()).StripeCustomerId);
    }
}
