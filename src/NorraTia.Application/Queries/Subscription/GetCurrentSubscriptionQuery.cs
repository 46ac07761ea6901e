/*
 * Returns the calling tenant's subscription as a SubscriptionDto. The handler reads the tenant id
 * from ITenantService, loads that organization's newest Active subscription with its plan, and
 * maps it into the DTO. With no tenant it returns null, and with no active subscription it builds
 * a Free-tier placeholder instead of failing.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Billing;
using NorraTia.Domain.Entities;
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Subscription;

/// <summary>
/// Query to get the current tenant's subscription and plan details.
/// </summary>
public class GetCurrentSubscriptionQuery : IQuery<SubscriptionDto>
{
}

/// <summary>
/// Handler for GetCurrentSubscriptionQuery.
/// </summary>
public class GetCurrentSubscriptionQueryHandler : IQueryHandler<GetCurrentSubscriptionQuery, SubscriptionDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCurrentSubscriptionQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<SubscriptionDto> HandleAsync(
        GetCurrentSubscriptionQuery query, 
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // The null-forgiving operator lets null pass through the non-nullable return type, so
        // callers still receive null when there is no tenant.
        if (!tenantId.HasValue)
            return null!;

        // Only Active rows count here, so Trialing or PastDue subscriptions fall through to the
        // free default. If several rows are Active, descending CreatedAt makes the newest one win.
        var subscription = await _context.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Include(s => s.Organization)
            .Where(s => s.OrganizationId == tenantId.Value 
                && s.Status == Domain.Enums.SubscriptionStatus.Active)
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // The placeholder has Guid.Empty ids and no billing interval. Its period runs from now to
        // one year from now and is recomputed on each call, so its dates move with every request.
        if (subscription == null)
        {
            // Return a free tier default if no subscription exists
            return new SubscriptionDto
            {
                Id = Guid.Empty,
                OrganizationId = tenantId.Value,
                SubscriptionPlanId = Guid.Empty,
                PlanName = "Free",
                PlanTier = Domain.Enums.SubscriptionTier.Free,
                Status = Domain.Enums.SubscriptionStatus.Active.ToString(),
                BillingInterval = BillingInterval.None,
                CurrentPeriodStart = DateTime.UtcNow,
                CurrentPeriodEnd = DateTime.UtcNow.AddYears(1),
                Features = PlanFeatures.CreateFree()
            };
        }

        // When Plan is null, the fallbacks give the name Unknown, the Free tier and free features.
        // The ids, status, dates and usage still come from the subscription row.
        return new SubscriptionDto
        {
            Id = subscription.Id,
            OrganizationId = subscription.OrganizationId,
            SubscriptionPlanId = subscription.SubscriptionPlanId,
            PlanName = subscription.Plan?.Name ?? "Unknown",
            PlanTier = subscription.Plan?.Tier ?? Domain.Enums.SubscriptionTier.Free,
            Status = subscription.Status.ToString(),
            BillingInterval = subscription.BillingInterval,
            CurrentPeriodStart = subscription.CurrentPeriodStart,
            CurrentPeriodEnd = subscription.CurrentPeriodEnd,
            TrialEndDate = subscription.TrialEndDate,
            CancelledAt = subscription.CancelledAt,
            StripeSubscriptionId = subscription.StripeSubscriptionId,
            Features = subscription.Plan?.Features ?? PlanFeatures.CreateFree(),
            CurrentUsage = subscription.CurrentUsage
        };
    }
}
