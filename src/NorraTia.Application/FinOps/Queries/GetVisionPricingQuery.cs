/*
 * Resolves the vision pricing that applies to the current user's organization. The handler tries
 * the organization's override first, then the global configuration, and finally built-in defaults,
 * so it always returns a DTO. Map copies a pricing config entity field by field and is internal
 * static, so other code in the assembly can call it.
 */
using NorraTia.Application.FinOps.Dtos;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;

namespace NorraTia.Application.FinOps.Queries;

public sealed class GetVisionPricingQuery : IQuery<VisionPricingDto>
{
}

public sealed class GetVisionPricingQueryHandler : IQueryHandler<GetVisionPricingQuery, VisionPricingDto>
{
    private readonly IVisionPricingRepository _repo;
    private readonly ICurrentUserService _user;

    public GetVisionPricingQueryHandler(IVisionPricingRepository repo, ICurrentUserService user)
    {
        _repo = repo;
        _user = user;
    }

    public async Task<VisionPricingDto> HandleAsync(GetVisionPricingQuery query, CancellationToken cancellationToken)
    {
        var orgId = _user.OrganizationId;
        // An empty organization id skips the tenant lookup and goes straight to global pricing.
        if (orgId != Guid.Empty)
        {
            var tenant = await _repo.GetTenantOverrideAsync(orgId);
            if (tenant is not null)
                return Map(tenant);
        }
        // When neither an override nor a global config exists, the defaults below are used. They
        // have a null OrganizationId, so they report IsGlobal as true, and their effective date is
        // the time of the call.
        var global = await _repo.GetGlobalAsync();
        if (global is not null)
            return Map(global);

        // Fallback defaults when no global pricing exists
        return new VisionPricingDto
        {
            OrganizationId = null,
            BasePerPhotoCents = 1,
            ConfidenceMultiplier = 2,
            BaseConfidenceCents = 1,
            MinimumPhotoCostCents = 1,
            MaxPhotoCostCents = 10,
            EffectiveFromUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// OrganizationId is copied as is, so IsGlobal on the result shows whether the entity belongs
    /// to an organization.
    /// </summary>
    internal static VisionPricingDto Map(Domain.Entities.VisionPricingConfig c) => new()
    {
        OrganizationId = c.OrganizationId,
        BasePerPhotoCents = c.BasePerPhotoCents,
        ConfidenceMultiplier = c.ConfidenceMultiplier,
        BaseConfidenceCents = c.BaseConfidenceCents,
        MinimumPhotoCostCents = c.MinimumPhotoCostCents,
        MaxPhotoCostCents = c.MaxPhotoCostCents,
        EffectiveFromUtc = c.EffectiveFromUtc
    };
}
