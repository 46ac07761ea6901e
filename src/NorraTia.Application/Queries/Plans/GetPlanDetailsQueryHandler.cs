/*
 * Fetches a subscription plan by id and copies its name, prices, Stripe price ids, status, order
 * and features into a PlanDetailsDto. It returns null when no plan has that id.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Plans;

/// <summary>
/// Handles the query to get complete plan details including Stripe Price IDs
/// </summary>
public class GetPlanDetailsQueryHandler : IQueryHandler<GetPlanDetailsQuery, PlanDetailsDto?>
{
    private readonly IRepository<SubscriptionPlan> _planRepository;

    public GetPlanDetailsQueryHandler(IRepository<SubscriptionPlan> planRepository)
    {
        _planRepository = planRepository;
    }

    public async Task<PlanDetailsDto?> HandleAsync(GetPlanDetailsQuery query, CancellationToken cancellationToken = default)
    {
        // The lookup uses the plan id alone, with no tenant or IsActive filter, so an inactive
        // plan is still returned, with IsActive false.
        var plan = await _planRepository.GetByIdAsync(query.PlanId, cancellationToken);

        if (plan == null)
        {
            return null;
        }

        // Prices stay in cents as stored; nothing is converted.
        return new PlanDetailsDto
        {
            Id = plan.Id,
            Name = plan.Name,
            Description = plan.Description,
            Tier = plan.Tier,
            MonthlyPriceCents = plan.MonthlyPriceCents,
            AnnualPriceCents = plan.AnnualPriceCents,
            StripeMonthlyPriceId = plan.StripeMonthlyPriceId,
            StripeAnnualPriceId = plan.StripeAnnualPriceId,
            IsActive = plan.IsActive,
            DisplayOrder = plan.DisplayOrder,
            Features = plan.Features
        };
    }
}
