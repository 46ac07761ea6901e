using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Services;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Desktop;

/// <summary>
/// The desktop composition (AddDesktopApplication) offline: while a briefcase is mounted a mode-aware
/// catalog answers from its device-side half on TenantDbContext (EF InMemory stands in for the
/// local SQL Server, with the operator tenant set as the program's context factory sets it).
/// </summary>
public class OfflineCatalogTests
{
    [Fact]
    public async Task A_layout_saved_on_the_device_lists_through_the_layout_catalog_once_a_briefcase_is_mounted()
    {
        var services = InMemoryTenantContexts.Desktop();
        using var provider = services.BuildServiceProvider();
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            context.Layouts.Add(Layout.Create(LocalOperatorCurrentUserService.DevOrganizationId, "Cascade Sub", "HO", LayoutStatus.Operational));
            await context.SaveChangesAsync();
        }
        var catalog = provider.GetRequiredService<ILayoutCatalog>();

        var online = await catalog.GetLayoutsAsync();
        provider.GetRequiredService<IBriefcaseContext>().Mount(new BriefcaseInfo(
            LocalOperatorCurrentUserService.DevOrganizationId, null, "Cascade Sub", "cascade.rspkg", DateTimeOffset.UtcNow, 0));
        var offline = await catalog.GetLayoutsAsync();

        Assert.Empty(online);
        var layout = Assert.Single(offline);
        Assert.Equal(("Cascade Sub", "HO"), (layout.Name, layout.Scale));
    }
}
