/*
 * Lists the current tenant's coupons, newest first, and can narrow them to active or inactive
 * ones. The handler builds one IQueryable and adds the IsActive filter only when it is asked for.
 * It then projects straight into CouponDto, so the database returns just the mapped columns.
 * Unlike the detail handler, it carries no redemptions and no geographic restriction.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.FinOps;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.FinOps;

public class GetCouponsQuery : IQuery<List<CouponDto>>
{
    /// <summary>
    /// Null means no filter, so both active and inactive coupons are returned.
    /// </summary>
    public bool? IsActive { get; set; }
}

public class GetCouponsQueryHandler : IQueryHandler<GetCouponsQuery, List<CouponDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCouponsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<CouponDto>> HandleAsync(GetCouponsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;

        // With no current tenant the result is an empty list rather than null, so callers can
        // enumerate it without a check.
        if (!tenantId.HasValue)
        {
            return new List<CouponDto>();
        }

        // Soft-deleted coupons are dropped here, before the optional filter is stacked on.
        var q = _context.Coupons.Where(c => c.OrganizationId == tenantId.Value && c.DeletedAt == null);

        if (query.IsActive.HasValue)
        {
            q = q.Where(c => c.IsActive == query.IsActive.Value);
        }

        return await q
            .OrderByDescending(c => c.CreatedAt)
            .Select(c => new CouponDto
            {
                Id = c.Id,
                StripeCouponId = c.StripeCouponId,
                Code = c.Code,
                Name = c.Name,
                Description = c.Description,
                Type = c.Type,
                DiscountValue = c.DiscountValue,
                Duration = c.Duration,
                DurationInMonths = c.DurationInMonths,
                MaxRedemptions = c.MaxRedemptions,
                CurrentRedemptions = c.CurrentRedemptions,
                ExpiresAt = c.ExpiresAt,
                IsActive = c.IsActive,
                EligiblePlans = c.EligiblePlans,
                NewCustomersOnly = c.NewCustomersOnly,
                CampaignSource = c.CampaignSource,
                CreatedAt = c.CreatedAt
            })
            .ToListAsync(cancellationToken);
    }
}
