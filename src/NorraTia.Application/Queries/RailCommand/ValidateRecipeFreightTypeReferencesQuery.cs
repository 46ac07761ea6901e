using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.RailCommand.Manufacturing;
using NorraTia.SharedKernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Queries.RailCommand;

public class ValidateRecipeFreightTypeReferencesQuery : IQuery<IReadOnlyList<RecipeFreightTypeReferenceFinding>>
{
    public Guid LayoutId { get; set; }
}

// Spec pass-12 §18.7 — cross-entity referential integrity:
// flags recipes whose Inputs/Outputs reference a FreightType Id that no longer
// exists (the recipe was authored against a catalog item that was later
// deleted). Org-scoped on the recipe (tenant data) + tenant-or-global freight
// catalog. Read-only diagnostic — remediation (delete/remap) is human-reviewed.
public class ValidateRecipeFreightTypeReferencesQueryHandler
    : IQueryHandler<ValidateRecipeFreightTypeReferencesQuery, IReadOnlyList<RecipeFreightTypeReferenceFinding>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ValidateRecipeFreightTypeReferencesQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<IReadOnlyList<RecipeFreightTypeReferenceFinding>> HandleAsync(
        ValidateRecipeFreightTypeReferencesQuery query,
        CancellationToken cancellationToken = default)
    {
        var orgId = _tenantService.CurrentTenantId;
        // A missing or empty tenant yields an empty list rather than an error, so callers cannot
        // tell "no tenant" from "no broken references".
        if (!orgId.HasValue || orgId.Value == Guid.Empty)
        {
            return Array.Empty<RecipeFreightTypeReferenceFinding>();
        }
        var org = orgId.Value;

        // Query filters are bypassed, so the organization and soft-delete conditions here are the
        // only scoping applied; dropping either would expose other tenants' or deleted chains.
        var chains = await _context.ManufacturingChains
            .IgnoreQueryFilters()
            .Where(c => c.LayoutId == query.LayoutId
                && c.OrganizationId == org
                && c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // FreightTypes visible to this tenant: tenant-custom + global catalog
        // (OrganizationId == null), live only.
        var validFreightTypeIds = (await _context.FreightTypes
            .IgnoreQueryFilters()
            .Where(f => (f.OrganizationId == null || f.OrganizationId == org)
                && f.DeletedAt == null)
            .Select(f => f.Id)
            .ToListAsync(cancellationToken))
            .ToHashSet();

        // The freight IDs go into a hash set so each recipe input or output is checked in constant
        // time. A freight type that is soft-deleted or owned by another tenant counts as missing.
        return RecipeFreightTypeReferenceValidator.Validate(chains, validFreightTypeIds);
    }
}
