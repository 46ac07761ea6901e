/*
 * Builds the Super Admin detail view of a single organization. The handler takes the id from
 * GetOrganizationAdminByIdQuery and loads the organization with its active subscription and plan
 * in one database query, along with counts of its non-deleted memberships, rolling stock and
 * locations. It then maps everything into an OrganizationAdminDto. An unknown id is logged as a
 * warning and yields null, and any exception is logged and rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Organizations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Organizations;

public class GetOrganizationAdminByIdHandler : IQueryHandler<GetOrganizationAdminByIdQuery, OrganizationAdminDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetOrganizationAdminByIdHandler> _logger;

    public GetOrganizationAdminByIdHandler(IApplicationDbContext context, ILogger<GetOrganizationAdminByIdHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<OrganizationAdminDto?> HandleAsync(GetOrganizationAdminByIdQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // The counts are subqueries inside the projection, so they are fetched in the same
            // round trip as the organization, and each one excludes rows that have a DeletedAt
            // value. The organization itself is not filtered on DeletedAt, so a soft-deleted one
            // is still returned.
            var result = await _context.Organizations
                .Include(o => o.ActiveSubscription)
                .ThenInclude(s => s.Plan)
                .Where(o => o.Id == query.OrganizationId)
                .Select(o => new
                {
                    Organization = o,
                    ActiveSubscription = o.ActiveSubscription,
                    MemberCount = _context.OrganizationMemberships.Count(m => m.OrganizationId == o.Id && m.DeletedAt == null),
                    InventoryCount = _context.RollingStocks.Count(rs => rs.OrganizationId == o.Id && rs.DeletedAt == null),
                    LocationCount = _context.Locations.Count(l => l.OrganizationId == o.Id && l.DeletedAt == null)
                })
                .FirstOrDefaultAsync(cancellationToken);

            if (result == null)
            {
                _logger.LogWarning("Organization not found: {OrganizationId}", query.OrganizationId);
                return null;
            }

            var org = result.Organization;
            var subscription = result.ActiveSubscription;

            // This gives whole days left in the trial, clamped at zero. An end date 3.5 days ahead
            // gives TimeSpan.Days of 3, and an end date already past gives 0 rather than a
            // negative number; no TrialEndDate leaves it null.
            var trialDaysRemaining = subscription?.TrialEndDate != null
                ? Math.Max(0, (subscription.TrialEndDate.Value - DateTime.UtcNow).Days)
                : (int?)null;

            // With no subscription or plan, the tier falls back to the enum's default value. The
            // organization's own Stripe subscription id takes priority over the subscription
            // record's. TrialStartDate is filled from CurrentPeriodStart.
            return new OrganizationAdminDto
            {
                Id = org.Id,
                Name = org.Name,
                Slug = org.Slug,
                Type = org.Type,
                Email = org.Email,
                Phone = org.Phone,
                BillingEmail = org.BillingEmail,
                SubscriptionTier = subscription?.Plan?.Tier ?? default,
                AccountStatus = org.AccountStatus,
                StripeCustomerId = org.StripeCustomerId,
                StripeSubscriptionId = org.StripeSubscriptionId ?? subscription?.StripeSubscriptionId,
                SubscriptionPlanId = subscription?.SubscriptionPlanId.ToString(),
                TrialStartDate = subscription?.CurrentPeriodStart,
                TrialEndDate = subscription?.TrialEndDate,
                TrialDaysRemaining = trialDaysRemaining,
                IsHomeOrganization = org.IsHomeOrganization,
                HomeOrganizationUserId = org.HomeOrganizationUserId,
                HasOperationsModule = org.HasOperationsModule,
                OperationsTier = org.OperationsTier,
                OperationsStartDate = org.OperationsStartDate,
                MemberCount = result.MemberCount,
                InventoryCount = result.InventoryCount,
                LocationCount = result.LocationCount,
                CreatedAt = org.CreatedAt,
                UpdatedAt = org.UpdatedAt,
                DeletedAt = org.DeletedAt
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting organization admin details: {OrganizationId}", query.OrganizationId);
            throw;
        }
    }
}

public class GetOrganizationAdminByIdQuery : IQuery<OrganizationAdminDto?>
{
    public Guid OrganizationId { get; }

    public GetOrganizationAdminByIdQuery(Guid organizationId)
    {
        OrganizationId = organizationId;
    }
}
