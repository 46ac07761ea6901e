/*
 * Exercises the desktop licence state on throw-away organizations. Each test builds a
 * one-organization database with one plan and one subscription, then asks the subscription-status
 * query and the licence-token command about it. A free plan is reported as unpaid with no desktop
 * access, and both it and a timed trial created with a date ten days back are refused a token. A
 * paid subscription cancelled at period end still reports paid access with an expiry.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Licensing;
using NorraTia.Application.Queries.Licensing;
using NorraTia.Application.Services.Licensing;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Tests.Application;

/// <summary>
/// The desktop licence state through the licence handlers and the grace-period service, on each
/// organization's own TenantDbContext (EF InMemory). No signing key is given: a token is never made.
/// </summary>
public class ThirdBatchLicensingTests
{
    /// <summary>
    /// Each call opens a context on its own uniquely named in-memory database, with the tenant set
    /// to a new organization id. It adds a plan with a 14-day trial plus the subscription that
    /// subscribe builds from the organization and plan ids, then saves. The caller owns and
    /// disposes the returned context.
    /// </summary>
    private static async Task<TenantDbContext> OrganizationWith(PlanType planType, int priceCents, Func<Guid, Guid, OrganizationSubscription> subscribe)
    {
        var organization = Guid.NewGuid();
        var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        context.SetTenantId(organization);
        var plan = SubscriptionPlan.Create("Plan", "", SubscriptionTier.Hobbyist, planType, priceCents, new PlanFeatures(), trialDurationDays: 14);
        context.SubscriptionPlans.Add(plan);
        context.OrganizationSubscriptions.Add(subscribe(organization, plan.Id));
        await context.SaveChangesAsync();
        return context;
    }

    /// <summary>
    /// Builds the handler and its grace-period and token services fresh on each call and runs the
    /// command for the context's organization.
    /// </summary>
    private static Task<LicenseTokenResult> IssueToken(TenantDbContext context)
        => new IssueLicenseTokenCommandHandler(context, new SubscriptionGracePeriodService(), new LicenseTokenService(null!),
            NullLogger<IssueLicenseTokenCommandHandler>.Instance).HandleAsync(new IssueLicenseTokenCommand(), default);

    [Fact]
    public async Task A_free_plan_and_an_expired_trial_are_refused_a_token()
    {
        using var free = await OrganizationWith(PlanType.FreeLimited, 0,
            (org, plan) => OrganizationSubscription.Create(org, plan, BillingInterval.Monthly, planType: PlanType.FreeLimited));
        using var trial = await OrganizationWith(PlanType.TimedTrial, 999,
            (org, plan) => OrganizationSubscription.Create(org, plan, BillingInterval.Monthly, DateTime.UtcNow.AddDays(-10), PlanType.TimedTrial));

        var freeStatus = await new GetSubscriptionStatusQueryHandler(free, new SubscriptionGracePeriodService()).HandleAsync(new GetSubscriptionStatusQuery(), default);
        // The plan was created with the Hobbyist tier, yet the free plan type is reported as tier
        // "Free".
        Assert.Equal((false, false, "Free"), (freeStatus.IsPaid, freeStatus.DesktopAccessAllowed, freeStatus.Tier));

        // Both organizations must get a failed result with no token.
        foreach (var context in new[] { free, trial })
        {
            var refused = await IssueToken(context);
            Assert.False(refused.Success);
            Assert.Null(refused.Token);
        }
    }

    [Fact]
    public async Task A_subscription_cancelled_at_period_end_keeps_paid_access_until_then()
    {
        using var context = await OrganizationWith(PlanType.Paid, 999, (org, plan) =>
        {
            var subscription = OrganizationSubscription.Create(org, plan, BillingInterval.Monthly);
            // Cancel is called before the subscription is saved, so it is stored already pending
            // cancellation.
            subscription.Cancel("moving");
            return subscription;
        });

        var status = await new GetSubscriptionStatusQueryHandler(context, new SubscriptionGracePeriodService()).HandleAsync(new GetSubscriptionStatusQuery(), default);

        Assert.Equal(SubscriptionStatus.PendingCancellation, (await context.OrganizationSubscriptions.SingleAsync()).Status);
        // Pending cancellation keeps the paid Hobbyist access, and the status carries the date
        // that access runs until.
        Assert.Equal((true, true, "Hobbyist"), (status.IsPaid, status.DesktopAccessAllowed, status.Tier));
        Assert.NotNull(status.ExpiresAt);
    }
}
