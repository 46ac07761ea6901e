/*
 * Loads one coupon of the current tenant, with its redemption records, and maps it to a detail
 * DTO. The handler reads the tenant from ITenantService, queries Coupons through
 * IApplicationDbContext with redemptions eagerly loaded, and copies the fields across one by one.
 * A null result stands for both "no current tenant" and "no matching coupon", so callers cannot
 * tell the two apart.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.FinOps;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.FinOps;

public class GetCouponDetailQueryHandler : IQueryHandler<GetCouponDetailQuery, CouponDetailDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCouponDetailQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<CouponDetailDto?> HandleAsync(GetCouponDetailQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;

        // Without a tenant there is no organization to scope the lookup to, so the handler returns
        // before touching the database.
        if (!tenantId.HasValue)
        {
            return null;
        }

        // Matching on OrganizationId as well as Id stops a coupon id from another organization
        // from resolving. Coupons with DeletedAt set count as absent.
        var coupon = await _context.Coupons
            .Include(c => c.Redemptions)
            .FirstOrDefaultAsync(c => c.Id == query.CouponId && c.OrganizationId == tenantId.Value && c.DeletedAt == null, cancellationToken);

        if (coupon == null)
        {
            return null;
        }

        // Include has already loaded the redemptions, so they are sorted newest first in memory.
        // The DTO gets its own list rather than the entity collection.
        return new CouponDetailDto
        {
            Id = coupon.Id,
            StripeCouponId = coupon.StripeCouponId,
            Code = coupon.Code,
            Name = coupon.Name,
            Description = coupon.Description,
            Type = coupon.Type,
            DiscountValue = coupon.DiscountValue,
            Duration = coupon.Duration,
            DurationInMonths = coupon.DurationInMonths,
            MaxRedemptions = coupon.MaxRedemptions,
            CurrentRedemptions = coupon.CurrentRedemptions,
            ExpiresAt = coupon.ExpiresAt,
            IsActive = coupon.IsActive,
            EligiblePlans = coupon.EligiblePlans,
            NewCustomersOnly = coupon.NewCustomersOnly,
            CampaignSource = coupon.CampaignSource,
            GeographicRestriction = coupon.GeographicRestriction,
            CreatedAt = coupon.CreatedAt,
            Redemptions = coupon.Redemptions.OrderByDescending(r => r.RedeemedAt).Select(r => new CouponRedemptionDto
            {
                Id = r.Id,
                UserId = r.UserId,
                StripeSubscriptionId = r.StripeSubscriptionId,
                RedeemedAt = r.RedeemedAt,
                DiscountAmount = r.DiscountAmount
            }).ToList()
        };
    }
}
