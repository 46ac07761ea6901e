/*
 * Builds the OperationsPro import handler by hand from the real XML parser, a subscription
 * enforcement service, a car type commodity mapper and null loggers, all sharing one in-memory
 * TenantDbContext. It then imports every file in the Data/operations-pro folder as one dataset.
 * The test reads back a single layout, track, car, route stop and train. It checks that the
 * export's scale reaches both the layout and the car, that the track's accepted car types are
 * stored as a JSON array while its restricted types stay null, and that the train is linked to a
 * route.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Import;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand.Commodities;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using NorraTia.Infrastructure.Services.OperationsPro;

namespace NorraTia.Tests.Application;

/// <summary>
/// A JMRI OperationsPro export (Data/operations-pro) becomes a layout in the export's scale with
/// its tracks, cars, routes and trains (TenantDbContext on EF InMemory, the real parser).
/// </summary>
public class ImportOperationsProXmlCommandTests
{
    [Fact]
    public async Task Import_builds_layout_tracks_cars_routes_and_trains()
    {
        var organization = Guid.NewGuid();
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        context.SetTenantId(organization);
        var folder = Path.Combine(AppContext.BaseDirectory, "Data", "operations-pro");
        // Files are keyed by bare file name, so the handler sees names rather than the build
        // output path, and each value is an open read stream.
        var files = Directory.GetFiles(folder).ToDictionary(f => Path.GetFileName(f), f => (Stream)File.OpenRead(f));
        var handler = new ImportOperationsProXmlCommandHandler(
            context,
            new OperationsProXmlParserService(NullLogger<OperationsProXmlParserService>.Instance),
            new SubscriptionEnforcementService(context,
                new SubscriptionService(context, null!, NullLogger<SubscriptionService>.Instance, null!, null!, null!, null!, null!, null!),
                NullLogger<SubscriptionEnforcementService>.Instance),
            new CarTypeCommodityMapper(context),
            NullLogger<ImportOperationsProXmlCommandHandler>.Instance);

        var result = await handler.HandleAsync(new ImportOperationsProXmlCommand
        {
            OrganizationId = organization,
            DatasetName = "Ashby Branch",
            Files = files
        });

        // On failure, the assertion message joins the handler's ErrorMessage with its Errors list.
        Assert.True(result.Success, result.ErrorMessage + string.Join("; ", result.Errors));
        var layout = Assert.Single(context.Layouts);
        Assert.Equal("N", layout.Scale);
        var track = Assert.Single(context.OperationsTracks);
        // Accepted car types are expected as a serialized JSON array string, not as separate rows.
        Assert.Equal("[\"Boxcar\",\"Hopper\"]", track.AcceptedCarTypes);
        Assert.Null(track.RestrictedCarTypes);
        var car = Assert.Single(context.RollingStocks);
        Assert.Equal(("ATSF", "1001", "N"), (car.ReportingMark, car.RoadNumber, car.Scale));
        var stop = Assert.Single(context.OperationsRouteLocations);
        // The single route stop is expected to allow pickups, to refuse drops and to cap cars at
        // 6.
        Assert.Equal((true, false, 6), (stop.AllowPickup, stop.AllowDrop, stop.MaxCars));
        var train = Assert.Single(context.Trains);
        Assert.Equal(("AT1", "Ashby Local"), (train.Symbol, train.Description));
        // The train must point at the imported route, which shows that trains are linked after
        // routes exist.
        Assert.NotNull(train.OperationsRouteId);
    }
}
