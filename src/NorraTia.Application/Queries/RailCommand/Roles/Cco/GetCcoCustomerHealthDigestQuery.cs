/*
 * Produces a one-paragraph customer-health digest for the current tenant, always returning
 * success. Customer rows come from CcoCustomerReader.LoadAsync, called with the tenant id and 24.
 * The handler counts rows with Risk and Good health; rows with any other health count in neither.
 * It averages satisfaction to a whole number and composes a sentence from these figures. An empty
 * result yields zero counts and a fixed prompt to bring carriers online.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cco;

/// <summary>
/// Retrieves the CCO customer-health digest for the current tenant.
/// </summary>
public record GetCcoCustomerHealthDigestQuery : IQuery<Result<CcoCustomerHealthDigestDto>>
{
    public string EraCode { get; init; } = string.Empty;
}

/// <summary>
/// Tenant-bound customer-health digest. No cross-tenant reads.
/// </summary>
public class GetCcoCustomerHealthDigestQueryHandler
    : IQueryHandler<GetCcoCustomerHealthDigestQuery, Result<CcoCustomerHealthDigestDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCcoCustomerHealthDigestQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CcoCustomerHealthDigestDto>> HandleAsync(
        GetCcoCustomerHealthDigestQuery query,
        CancellationToken cancellationToken = default)
    {
        var orgId = _tenantService.CurrentTenantId;
        var customers = await CcoCustomerReader.LoadAsync(_context, orgId, 24, cancellationToken);

        var atRisk = customers.Count(c => c.Health == CcoCustomerHealth.Risk);
        var healthy = customers.Count(c => c.Health == CcoCustomerHealth.Good);
        // The count guard is needed because Average throws on an empty sequence. Math.Round with
        // no mode rounds halves to even, so 72.5 becomes 72 and 73.5 becomes 74.
        var avgSatisfaction = customers.Count > 0
            ? Math.Round(customers.Average(c => c.SatisfactionScore), 0)
            : 0m;

        // With 10 accounts, 7 Good, 2 Risk and an average of 81, this reads "10 accounts in view ·
        // 7 healthy · 2 at-risk · average satisfaction 81. Prioritise the 2 at-risk renewals this
        // week." The s is dropped only when exactly one account is at risk.
        var digest = customers.Count > 0
            ? $"{customers.Count} accounts in view · {healthy} healthy · {atRisk} at-risk · average satisfaction {avgSatisfaction:0}. " +
              (atRisk > 0
                  ? $"Prioritise the {atRisk} at-risk renewal{(atRisk == 1 ? "" : "s")} this week."
                  : "Portfolio is stable — focus on pipeline conversion.")
            : "No commercial accounts reporting yet — bring carriers online to populate the customer-health portfolio.";

        // Guid.Empty stands in for the organization when no tenant is set.
        var result = new CcoCustomerHealthDigestDto
        {
            OrganizationId = orgId ?? Guid.Empty,
            EraCode = query.EraCode,
            AttributionLine = "Customer Portfolio · Commercial",
            DigestParagraph = digest,
            AtRiskCustomers = atRisk,
            HealthyCustomers = healthy,
            AverageSatisfaction = avgSatisfaction
        };

        return Result<CcoCustomerHealthDigestDto>.Success(result);
    }
}
