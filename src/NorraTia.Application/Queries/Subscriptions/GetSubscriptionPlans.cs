/*
 * Returns the active subscription plans, ordered by DisplayOrder, as DTOs with prices converted
 * from cents to decimal units. The projection runs inside the database query. After loading, a
 * built-in free Basic plan is prepended when none of the returned plans has the Free tier.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Billing;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Subscriptions;

/// <summary>
/// Has no parameters, and the handler does not read it.
/// </summary>
public class GetSubscriptionPlansQuery : IQuery<List<SubscriptionPlanDto>>
{
}

public class GetSubscriptionPlansQueryHandler : IQueryHandler<GetSubscriptionPlansQuery, List<SubscriptionPlanDto>>
{
    private readonly IApplicationDbContext _context;

    public GetSubscriptionPlansQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<SubscriptionPlanDto>> HandleAsync(
        GetSubscriptionPlansQuery query,
        CancellationToken cancellationToken)
    {
        // Projecting in the query reads only the DTO's columns. A price of 9900 cents becomes
        // 99.00, and AnnualPrice stays null when no annual cents are stored.
        var plans = await _context.SubscriptionPlans
            .Where(p => p.IsActive)
            .OrderBy(p => p.DisplayOrder)
            .Select(p => new SubscriptionPlanDto
            {
                Id = p.Id,
                Name = p.Name,
                Description = p.Description,
                Tier = p.Tier,
                MonthlyPrice = p.MonthlyPriceCents / 100m,
                AnnualPrice = p.AnnualPriceCents.HasValue ? p.AnnualPriceCents.Value / 100m : null,
                StripeMonthlyPriceId = p.StripeMonthlyPriceId,
                StripeAnnualPriceId = p.StripeAnnualPriceId,
                Features = p.Features,
                DisplayOrder = p.DisplayOrder
            })
            .ToListAsync(cancellationToken);

        // Add a hardcoded Basic/Free plan if not in database
        if (!plans.Any(p => p.Tier == SubscriptionTier.Free))
        {
            // Added only when no active Free-tier plan came back, since inactive plans are
            // filtered out above. It goes in at index 0 with DisplayOrder -1 and Guid.Empty as its
            // Id, and has no annual price or Stripe price ids.
            plans.Insert(0, new SubscriptionPlanDto
            {
                Id = Guid.Empty,
                Name = "Basic",
                Description = "Get started with basic features",
                Tier = SubscriptionTier.Free,
                MonthlyPrice = 0,
                Features = NorraTia.Domain.ValueObjects.PlanFeatures.CreateBasic(),
                DisplayOrder = -1
            });
        }

        return plans;
    }
}
