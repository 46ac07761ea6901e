/*
 * Loads the newest subscription whose status is Active, Trialing or PastDue, together with its
 * plan. It maps that row into a SubscriptionDto that also carries plan prices converted from
 * cents. It returns null when no such row exists.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Subscriptions;

/// <summary>
/// Query to get the current organization's subscription.
/// </summary>
public class GetCurrentSubscriptionQuery : IQuery<DTOs.Billing.SubscriptionDto?>
{
}

/// <summary>
/// Handler for GetCurrentSubscriptionQuery.
/// </summary>
public class GetCurrentSubscriptionQueryHandler : IQueryHandler<GetCurrentSubscriptionQuery, DTOs.Billing.SubscriptionDto?>
{
    private readonly IApplicationDbContext _context;

    public GetCurrentSubscriptionQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<DTOs.Billing.SubscriptionDto?> HandleAsync(GetCurrentSubscriptionQuery query, CancellationToken cancellationToken)
    {
        // Accepting all three statuses means a trial or an overdue subscription still counts as
        // current. Ordering by CreatedAt descending picks the most recent one when several rows
        // match.
        var subscription = await _context.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Where(s => s.Status == Domain.Enums.SubscriptionStatus.Active 
                     || s.Status == Domain.Enums.SubscriptionStatus.Trialing
                     || s.Status == Domain.Enums.SubscriptionStatus.PastDue)
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        if (subscription == null)
        {
            // The result is null rather than a free-tier default, so each caller has to handle the
            // case where no subscription is found.
            return null;
        }

        // Prices divide cents by the decimal 100m, so 1999 becomes 19.99 with no integer
        // truncation. AnnualPrice stays null when the plan has no annual price. Plan fields are
        // read directly and rely on the Include above having loaded the plan.
        return new DTOs.Billing.SubscriptionDto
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
}
