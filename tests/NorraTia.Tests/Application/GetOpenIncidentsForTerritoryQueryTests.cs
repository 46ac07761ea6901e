/*
 * Checks that GetOpenIncidentsForTerritoryQueryHandler keeps a territory listing within one layout
 * and one territory, matching the name regardless of case, and that a null territory lists every
 * open incident of the layout. Three manual warnings are seeded: two territories on one layout and
 * one on another layout.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Queries.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;
using static NorraTia.Tests.Application.ScheduledJobTests;

namespace NorraTia.Tests.Application;

/// <summary>
/// Listing a territory's open incidents through GetOpenIncidentsForTerritoryQueryHandler on the EF
/// InMemory TenantDbContext.
/// </summary>
public class GetOpenIncidentsForTerritoryQueryTests
{
    [Fact]
    public async Task Open_incidents_of_other_layouts_and_territories_are_not_listed_for_a_territory()
    {
        var (organization, layout, otherLayout) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(organization);
        // Local helper that fixes organization, category and severity, so the incidents differ
        // only in layout, title and territory.
        TrainmasterIncident Open(Guid layoutId, string title, string territory) => TrainmasterIncident.CreateManual(
            organization, layoutId, TrainmasterIncidentCategory.Other, IncidentSeverity.Warning, title, territory);
        context.TrainmasterIncidents.AddRange(
            Open(layout, "Switch stuck", "North Yard"), Open(layout, "Signal dark", "South Yard"), Open(otherLayout, "Washout", "North Yard"));
        await context.SaveChangesAsync();
        var handler = new GetOpenIncidentsForTerritoryQueryHandler(context, Fake<ITenantService>.With((method, args) => organization));

        // "north yard" in lower case must still match North Yard, while Washout shares the
        // territory but sits on otherLayout.
        var north = await handler.HandleAsync(new GetOpenIncidentsForTerritoryQuery { LayoutId = layout, EraCode = "1950s", Territory = "north yard" });
        var wholeLayout = await handler.HandleAsync(new GetOpenIncidentsForTerritoryQuery { LayoutId = layout, EraCode = "1950s", Territory = null! });

        Assert.Equal("Switch stuck", Assert.Single(north.Value!).Title);
        // Titles are sorted before comparing, so the order the handler returns them in does not
        // matter.
        Assert.Equal(["Signal dark", "Switch stuck"], wholeLayout.Value!.Select(i => i.Title).Order());
    }
}
