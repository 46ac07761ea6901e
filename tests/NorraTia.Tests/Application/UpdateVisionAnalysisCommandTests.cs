/*
 * Checks that a manual vision correction writes a new scale name and era onto the rolling stock
 * whose id is passed as AnalysisId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Vision;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// A manual correction of a vision analysis through UpdateVisionAnalysisHandler on the device-side TenantDbContext (EF InMemory).
/// </summary>
public class UpdateVisionAnalysisCommandTests
{
    [Fact]
    public async Task A_corrected_scale_and_era_are_stored_on_the_rolling_stock()
    {
        var org = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        var boxcar = RollingStock.Create(org, "GN", "Great Northern", RollingStockType.FreightCar, "HO");
        context.Add(boxcar);
        await context.SaveChangesAsync();

        // The handler returns a bool, and the boxcar's own id serves as AnalysisId.
        var saved = await new UpdateVisionAnalysisHandler(context, NullLogger<UpdateVisionAnalysisHandler>.Instance).HandleAsync(
            new UpdateVisionAnalysisCommand { AnalysisId = boxcar.Id, Scale = new Scale { Name = "N" }, Era = InventoryEra.Transition }, default);

        Assert.True(saved);
        var stored = await context.RollingStocks.AsNoTracking().SingleAsync();
        // Both values come back as text: the scale by its name, replacing the "HO" set at
        // creation, and the era by its enum name.
        Assert.Equal(("N", "Transition"), (stored.Scale, stored.Era));
    }
}
