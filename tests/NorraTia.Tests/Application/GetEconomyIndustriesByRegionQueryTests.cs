/*
 * Lists a region's economy industries through GetEconomyIndustriesByRegionQueryHandler. Two US
 * industries in Oregon are seeded: one for the tenant and one for a random organization. The
 * handler gets a TenantService on which no current tenant is ever set. A query carrying
 * CountryCode US and the tenant's TenantId must return only the tenant's industry.
 */
using NorraTia.Application.Queries.Economy;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Application;

/// <summary>
/// Economy industries of a region through GetEconomyIndustriesByRegionQueryHandler on the
/// device-side TenantDbContext (EF InMemory).
/// </summary>
public class GetEconomyIndustriesByRegionQueryTests
{
    [Fact]
    public async Task A_TenantId_in_the_query_lists_that_tenants_own_industries_when_no_current_tenant_is_set()
    {
        var tenant = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        // The tenant id is set on the context itself. The TenantService below never has
        // SetCurrentTenant called.
        context.SetTenantId(tenant);
        // Both industries share country, state and coordinates, so organization is the only thing
        // that can separate them.
        var own = EconomyIndustry.Create("Cannery", "FISH_RESTAURANT", null, null, 44.6m, -124.0m, "US", "OR", null, null, "MODERN", null, organizationId: tenant);
        context.EconomyIndustries.AddRange(own,
            EconomyIndustry.Create("Mill", "FLOUR_MILL", null, null, 44.6m, -124.0m, "US", "OR", null, null, "MODERN", null, organizationId: Guid.NewGuid()));
        await context.SaveChangesAsync();
        var handler = new GetEconomyIndustriesByRegionQueryHandler(context, new TenantService(context));

        var result = await handler.HandleAsync(new GetEconomyIndustriesByRegionQuery { CountryCode = "US", TenantId = tenant });

        Assert.True(result.IsSuccess);
        Assert.Equal(own.Id, Assert.Single(result.Value!).Id);
    }
}
