/*
 * Defines a request that carries a single plan id and the admin DTO for one plan's details.
 * Besides the fields of the admin list entry, the DTO carries the plan's Stripe monthly and annual
 * price ids, and it has no subscription count.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Plans;

/// <summary>
/// Query to retrieve details for a specific subscription plan (admin view)
/// </summary>
public class GetPlanDetailsQuery : IQuery<PlanDetailsDto>
{
    public Guid PlanId { get; set; }
}

public class PlanDetailsDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Domain.Enums.SubscriptionTier Tier { get; set; }
    public int MonthlyPriceCents { get; set; }
    /// <summary>
    /// The annual price and both Stripe price ids are nullable, so a plan can exist without an
    /// annual price or without linked Stripe prices.
    /// </summary>
    public int? AnnualPriceCents { get; set; }
    public string? StripeMonthlyPriceId { get; set; }
    public string? StripeAnnualPriceId { get; set; }
    public bool IsActive { get; set; }
    public int DisplayOrder { get; set; }
    public Domain.ValueObjects.PlanFeatures Features { get; set; } = new();
}
