/*
 * Checks that OptimizeConsistAsync, which reorders a train's cars, keeps the locomotive rows of
 * the train's consist. The train gets one locomotive through a TrainConsist row and one car
 * assigned by train symbol. After optimizing, ValidateConsistAsync must still count that
 * locomotive and must not report that the train has none.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.Operations;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Reordering a train's cars leaves the locomotives already in its consist.
/// </summary>
public class TrainBuilderAlgorithmTests
{
    [Fact]
    public async Task OptimizeConsistAsync_keeps_the_locomotives_of_the_consist()
    {
        var org = Guid.NewGuid();
        // The factory takes the organization as tenant, so queries see this organization's rows.
        using var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase(), org).CreateDbContext();

        var layout = Layout.Create(org, "Cascade Sub", "HO", LayoutStatus.Operational);
        context.Add(layout);
        await context.SaveChangesAsync();
        var train = Train.Create(layout.Id, org, "BN 131");
        var locomotive = RollingStock.Create(org, "BN", "Burlington Northern", RollingStockType.Locomotive, "HO", "6300");
        var car = CarCard.Create(org, layout.Id, "BN 5001", "HT", "Hopper", "BN");
        // The car is tied to the train by symbol string, not by id.
        car.AssignToTrain("BN 131");
        context.AddRange(train, locomotive, car);
        // The locomotive enters the consist at position 1, flagged as a locomotive.
        context.Add(TrainConsist.Create(train.Id, locomotive.Id, 1, isLocomotive: true));
        await context.SaveChangesAsync();
        var algorithm = new TrainBuilderAlgorithm(context, NullLogger<TrainBuilderAlgorithm>.Instance);

        var optimized = await algorithm.OptimizeConsistAsync(train.Id, org);
        var validation = await algorithm.ValidateConsistAsync(train.Id, org);

        Assert.True(optimized.IsSuccess, optimized.Error);
        // A count of 1 shows that optimizing left the locomotive row in place.
        Assert.Equal(1, validation.Value!.LocomotiveCount);
        Assert.DoesNotContain("Train has no locomotives assigned", validation.Value.Errors);
    }
}
