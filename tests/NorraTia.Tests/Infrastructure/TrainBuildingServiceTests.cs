/*
 * Tests TrainBuildingService against in-memory tenant contexts. BuildTrainAsync takes the layout's
 * cars that carry a waybill, groups them into blocks by destination industry, numbers their
 * positions and writes the train symbol onto each chosen car. GenerateSwitchlistsAsync lists
 * pickups for a train's cars. The second test sets up two layouts whose trains share one symbol,
 * so a match on symbol alone would also take the other layout's car.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Operations;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Building a train from the layout's waybilled cars, blocked by destination.
/// </summary>
public class TrainBuildingServiceTests
{
    [Fact]
    public async Task BuildTrainAsync_takes_waybilled_cars_blocks_them_by_destination_and_assigns_them()
    {
        var org = Guid.NewGuid();
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        // The tenant is set before any rows are added or read.
        context.SetTenantId(org);

        var layout = Layout.Create(org, "Cascade Sub", "HO", LayoutStatus.Operational);
        context.Add(layout);
        await context.SaveChangesAsync();
        var mine = LayoutIndustry.Create(layout.Id, org, "Wenatchee Coal", "Mine");
        var mill = LayoutIndustry.Create(layout.Id, org, "Everett Mill", "Mill");
        var train = Train.Create(layout.Id, org, "BN 131");
        context.AddRange(mine, mill, train);
        await context.SaveChangesAsync();
        var cars = new List<CarCard>();
        // One car is bound for the mill and two for the mine.
        foreach (var (marks, destination) in new[] { ("BN 5001", mill), ("BN 5002", mine), ("BN 5003", mine) })
        {
            var car = CarCard.Create(org, layout.Id, marks, "HT", "Hopper", "BN");
            car.AttachWaybill(Waybill.Create(org, layout.Id, "WB-" + marks, mill.Id, destination.Id, "Coal"));
            cars.Add(car);
        }
        // A car with no waybill stays off the train.
        cars.Add(CarCard.Create(org, layout.Id, "GN 77", "XM", "Boxcar", "GN"));
        // Four cars are saved, but only the three with waybills qualify.
        context.AddRange(cars);
        await context.SaveChangesAsync();

        var result = await new TrainBuildingService(context, NullLogger<TrainBuildingService>.Instance)
            .BuildTrainAsync(new BuildTrainRequest { TrainId = train.Id, LayoutId = layout.Id, OrganizationId = org });

        Assert.True(result.Success, result.ErrorMessage);
        // The mine block with two cars comes first and the mill block last, so the lone mill car
        // takes position 3.
        Assert.Equal(new[] { "Wenatchee Coal", "Everett Mill" }, result.BlockOrder);
        Assert.Equal(new[] { 1, 2, 3 }, result.Cars.Select(c => c.Position));
        Assert.Equal("Everett Mill", result.Cars[2].DestinationBlock);
        // Only the three waybilled cars count toward the 150 feet.
        Assert.Equal(150m, result.TotalLengthFeet);
        // The first three cars receive the train symbol, and the fourth car, with no waybill,
        // keeps none.
        Assert.All(cars.Take(3), c => Assert.Equal("BN 131", c.AssignedTrainSymbol));
        Assert.Null(cars[3].AssignedTrainSymbol);
    }

    [Fact]
    public async Task GenerateSwitchlistsAsync_lists_only_the_cars_of_the_trains_own_layout()
    {
        var org = Guid.NewGuid();
        // The factory takes the organization as tenant.
        using var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase(), org).CreateDbContext();

        // Two layouts of one organization each run a train named "BN 131".
        var cascade = Layout.Create(org, "Cascade Sub", "HO", LayoutStatus.Operational);
        var stampede = Layout.Create(org, "Stampede Pass", "HO", LayoutStatus.Operational);
        context.AddRange(cascade, stampede);
        await context.SaveChangesAsync();
        var train = Train.Create(cascade.Id, org, "BN 131");
        // The second train, on the other layout, is saved but never queried.
        context.AddRange(train, Train.Create(stampede.Id, org, "BN 131"));
        var own = CarCard.Create(org, cascade.Id, "BN 5001", "HT", "Hopper", "BN");
        var other = CarCard.Create(org, stampede.Id, "GN 77", "XM", "Boxcar", "GN");
        // Both cars carry the same symbol, so only their layout tells them apart.
        own.AssignToTrain("BN 131");
        other.AssignToTrain("BN 131");
        context.AddRange(own, other);
        await context.SaveChangesAsync();

        var switchlists = await new TrainBuildingService(context, NullLogger<TrainBuildingService>.Instance)
            .GenerateSwitchlistsAsync(train.Id);

        // Across all switchlists there is exactly one pickup, and it is the car on the train's own
        // layout.
        var pickup = Assert.Single(switchlists.SelectMany(s => s.Pickups));
        Assert.Equal(own.Id, pickup.CarCardId);
    }
}
