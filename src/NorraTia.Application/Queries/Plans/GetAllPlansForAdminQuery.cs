/*
 * Builds the admin list of subscription plans: it loads every plan through the repository, keeps
 * only active ones unless IncludeInactive is set, and sorts by DisplayOrder then Name. Each
 * remaining plan is then paired with a count of its Active organization subscriptions, read from
 * the database context, and copied into an AdminPlanDto. IncludeInactive defaults to false, so a
 * query with no settings returns active plans only.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Plans;

/// <summary>
/// Query to retrieve all subscription plans for administration (including inactive)
/// </summary>
public class GetAllPlansForAdminQuery : IQuery<List<AdminPlanDto>>
{
    /// <summary>
    /// Include inactive plans in results
    /// </summary>
    public bool IncludeInactive { get; set; } = false;
}

/// <summary>
/// Flat copy of a plan's fields plus a computed subscription count, filled only by the handler
/// below.
/// </summary>
public class AdminPlanDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Domain.Enums.SubscriptionTier Tier { get; set; }
    public int MonthlyPriceCents { get; set; }
    public int? AnnualPriceCents { get; set; }
    public bool IsActive { get; set; }
    public int DisplayOrder { get; set; }
    public Domain.ValueObjects.PlanFeatures Features { get; set; } = new();
    /// <summary>
    /// Counts only subscriptions whose status is Active and whose plan id matches this plan.
    /// </summary>
    public int ActiveSubscriptions { get; set; }
}

public class GetAllPlansForAdminQueryHandler : IQueryHandler<GetAllPlansForAdminQuery, List<AdminPlanDto>>
{
    private readonly IRepository<SubscriptionPlan> _planRepository;
    private readonly Common.IApplicationDbContext _context;

    public GetAllPlansForAdminQueryHandler(
        IRepository<SubscriptionPlan> planRepository,
        Common.IApplicationDbContext context)
    {
        _planRepository = planRepository;
        _context = context;
    }

    /// <summary>
    /// Filtering and sorting run in memory on the full plan list. For example, active plans "Pro"
    /// and "Basic" that both have DisplayOrder 1 come out as Basic, then Pro.
    /// </summary>
    public async Task<List<AdminPlanDto>> HandleAsync(GetAllPlansForAdminQuery query, CancellationToken cancellationToken = default)
    {
        // Get all plans
        var plans = await _planRepository.GetAllAsync(cancellationToken);

        // Filter and sort
        var filteredPlans = query.IncludeInactive
            ? plans.OrderBy(p => p.DisplayOrder).ThenBy(p => p.Name).ToList()
            : plans.Where(p => p.IsActive).OrderBy(p => p.DisplayOrder).ThenBy(p => p.Name).ToList();

        // Map to DTO with subscription counts
        var planDtos = new List<AdminPlanDto>();
        // Each plan gets its own awaited count query, run one after another. The output keeps the
        // sorted order.
        foreach (var plan in filteredPlans)
        {
            // Count active subscriptions for this plan
            var activeSubscriptions = await _context.OrganizationSubscriptions
                .CountAsync(sub => sub.SubscriptionPlanId == plan.Id && 
                                  sub.Status == Domain.Enums.SubscriptionStatus.Active, 
                          cancellationToken);

            planDtos.Add(new AdminPlanDto
            {
                Id = plan.Id,
                Name = plan.Name,
                Description = plan.Description,
                Tier = plan.Tier,
                MonthlyPriceCents = plan.MonthlyPriceCents,
                AnnualPriceCents = plan.AnnualPriceCents,
                IsActive = plan.IsActive,
                DisplayOrder = plan.DisplayOrder,
                Features = plan.Features,
                ActiveSubscriptions = activeSubscriptions
            });
        }

        // Returns an empty list when no plans exist, or when none are active and IncludeInactive
        // is false.
        return planDtos;
    }
}
