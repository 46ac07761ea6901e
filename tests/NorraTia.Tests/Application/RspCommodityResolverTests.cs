using NorraTia.Application.Services.RailCommand.Commodities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Resolving RSP commodity codes through RspCommodityResolver on the device-side TenantDbContext (EF InMemory).
/// </summary>
public class RspCommodityResolverTests
{
    [Fact]
    public async Task A_well_formed_code_without_category_or_freight_rows_resolves_to_null()
    {
        using var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase()).CreateDbContext();

        Assert.Null(await new RspCommodityResolver(context).ResolveAsync("01.123.45"));
    }
}
