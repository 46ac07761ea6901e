/*
 * Lists organizations across all tenants for a system administrator, one page at a time, newest
 * first. HandleAsync builds a single IQueryable that pairs each organization with its active
 * subscription. It then narrows that query by the optional deletion, type, status, tier and search
 * criteria, counts the filtered rows, and pages and projects them into OrganizationAdminDto.
 * Member, inventory and location counts are computed inside the same projection rather than loaded
 * separately. Both database round trips use the injected context and the caller's cancellation
 * token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Organizations;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System.Linq.Expressions;

namespace NorraTia.Application.Queries.Organizations;

/// <summary>
/// Handler for getting all organizations with filtering, search, and pagination.
///
/// Sys Admin endpoint that does NOT filter by organization_id.
/// Returns OrganizationAdminDto instead of OrganizationDto for admin-specific fields.
/// </summary>
public class GetAllOrganizationsHandler : IQueryHandler<GetAllOrganizationsQuery, List<OrganizationAdminDto>>
{
    /// <summary>
    /// Source of every set queried here; this handler adds no organization scoping on top of it.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetAllOrganizationsHandler> _logger;

    public GetAllOrganizationsHandler(
        IApplicationDbContext context,
        ILogger<GetAllOrganizationsHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Filters are added only when their query field is set, so a query with no filters and
    /// IncludeDeleted false returns every non-deleted organization, paged.
    /// </summary>
    public async Task<List<OrganizationAdminDto>> HandleAsync(
        GetAllOrganizationsQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Build query with filters: each org is paired with its active subscription, if any.
            var orgsWithSub = (from org in _context.Organizations.IgnoreQueryFilters()
                               join sub in _context.OrganizationSubscriptions.Include(s => s.Plan)
                                   on org.Id equals sub.OrganizationId into subs
                               select new { Organization = org, Subscription = subs.FirstOrDefault(s => s.Status == SubscriptionStatus.Active) })
                              .AsQueryable();

            // IgnoreQueryFilters above switches off any global filters on Organizations, so
            // soft-deleted rows are excluded only by this explicit DeletedAt check.
            if (!query.IncludeDeleted)
            {
                orgsWithSub = orgsWithSub.Where(o => o.Organization.DeletedAt == null);
            }

            if (query.Type.HasValue)
            {
                // Enums are compared by their integer values, so the query's enum and the entity's
                // enum must keep the same numbering.
                orgsWithSub = orgsWithSub.Where(o => (int)o.Organization.Type == (int)query.Type.Value);
            }

            if (query.Status.HasValue)
            {
                orgsWithSub = orgsWithSub.Where(o => (int)o.Organization.AccountStatus == (int)query.Status.Value);
            }

            if (query.SubscriptionTier.HasValue)
            {
                // An organization without an active subscription never matches a tier filter, even
                // though the projection reports it as Essential.
                orgsWithSub = orgsWithSub.Where(o => o.Subscription != null && (int)o.Subscription.Plan.Tier == (int)query.SubscriptionTier.Value);
            }

            if (!string.IsNullOrWhiteSpace(query.SearchTerm))
            {
                // The term and the columns are both lowercased, which makes the match
                // case-insensitive; Slug is null-checked before lowercasing, while Name and Email
                // are lowercased directly.
                var searchTerm = query.SearchTerm.ToLower();
                orgsWithSub = orgsWithSub.Where(o =>
                    o.Organization.Name.ToLower().Contains(searchTerm) ||
                    o.Organization.Email.ToLower().Contains(searchTerm) ||
                    (o.Organization.Slug != null && o.Organization.Slug.ToLower().Contains(searchTerm)));
            }

            // Get total count for pagination metadata
            var totalCount = await orgsWithSub.CountAsync(cancellationToken);

            // Apply pagination and sorting with EF-translatable correlated subqueries
            // for member/inventory/location counts.
            var skip = (query.PageNumber - 1) * query.PageSize;
            // Paging is one-based: PageNumber 3 with PageSize 20 skips 40 rows and returns rows 41
            // to 60 in CreatedAt-descending order. TrialDaysRemaining truncates toward zero, so
            // 2.9 days left gives 2 and a trial that ended 1.5 days ago gives -1. Organizations
            // with no active subscription get tier Essential and null trial fields.
            var organizations = await orgsWithSub
                .OrderByDescending(o => o.Organization.CreatedAt)
                .Skip(skip)
                .Take(query.PageSize)
                .Select(o => new OrganizationAdminDto
                {
                    Id = o.Organization.Id,
                    Name = o.Organization.Name,
                    Slug = o.Organization.Slug,
                    Type = o.Organization.Type,
                    Email = o.Organization.Email,
                    Phone = o.Organization.Phone,
                    BillingEmail = o.Organization.BillingEmail,
                    SubscriptionTier = o.Subscription != null ? o.Subscription.Plan.Tier : SubscriptionTier.Essential,
                    AccountStatus = o.Organization.AccountStatus,
                    StripeCustomerId = o.Organization.StripeCustomerId,
                    StripeSubscriptionId = o.Organization.StripeSubscriptionId,
                    TrialEndDate = o.Subscription != null ? o.Subscription.TrialEndDate : null,
                    TrialDaysRemaining = o.Subscription != null && o.Subscription.TrialEndDate.HasValue
                        ? (int?)(int)(o.Subscription.TrialEndDate.Value - DateTime.UtcNow).TotalDays
                        : null,
                    IsHomeOrganization = o.Organization.IsHomeOrganization,
                    HomeOrganizationUserId = o.Organization.HomeOrganizationUserId,
                    HasOperationsModule = o.Organization.HasOperationsModule,
                    OperationsTier = o.Organization.OperationsTier,
                    OperationsStartDate = o.Organization.OperationsStartDate,
                    // Correlated counts — EF translates these to SQL subqueries:
                    //   SELECT COUNT(*) FROM organization_memberships m
                    //     WHERE m.organization_id = o.id AND m.deleted_at IS NULL
                    MemberCount = _context.OrganizationMemberships.Count(
                        m => m.OrganizationId == o.Organization.Id && m.DeletedAt == null),
                    InventoryCount = _context.RollingStocks.Count(
                        r => r.OrganizationId == o.Organization.Id && r.DeletedAt == null),
                    LocationCount = _context.Locations.Count(
                        l => l.OrganizationId == o.Organization.Id && l.DeletedAt == null),
                    CreatedAt = o.Organization.CreatedAt,
                    UpdatedAt = o.Organization.UpdatedAt,
                    DeletedAt = o.Organization.DeletedAt,
                })
                .ToListAsync(cancellationToken);

            // Total is the filtered count taken before paging, so the third page of 20 out of 135
            // matches logs Count 20 and Total 135.
            _logger.LogInformation(
                "Retrieved {Count} organizations (Total: {Total}, Page: {Page}, PageSize: {PageSize})",
                organizations.Count,
                totalCount,
                query.PageNumber,
                query.PageSize);

            return organizations;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged here and rethrown with throw; so
            // the caller receives it with its original stack trace.
            _logger.LogError(ex, "Error retrieving all organizations");
            throw;
        }
    }
}
