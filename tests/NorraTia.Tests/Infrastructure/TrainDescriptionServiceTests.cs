/*
 * Checks predefined train description templates against virtual trains held by a SimulationEngine.
 * A 40-car consist must not match Short Trains, and of two trains only the one limited to 25 mph
 * matches Slow Speed. Each test registers a layout, adds trains straight into the engine's state
 * for that layout and builds the service over the same engine, which is how the service sees them.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Services.Simulation;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Train descriptions matched by TrainDescriptionService against trains in the SimulationEngine.
/// </summary>
public class TrainDescriptionServiceTests
{
    [Fact]
    public void A_forty_car_train_is_not_a_short_train()
    {
        var layout = Guid.NewGuid();
        var engine = new SimulationEngine(NullLogger<SimulationEngine>.Instance);
        engine.RegisterLayout(layout);
        var train = VirtualTrainState.CreateVirtual("Coal Drag", "B1");
        // Forty distinct car ids make the consist length 40.
        train.ConsistCarIds.AddRange(Enumerable.Range(0, 40).Select(_ => Guid.NewGuid()));
        engine.GetState(layout)!.VirtualTrains.Add(train);
        var service = new TrainDescriptionService(NullLogger<TrainDescriptionService>.Instance, engine);

        Assert.False(service.MatchesTrain(layout, train.Id, service.GetPredefinedTemplates().Single(t => t.Name == "Short Trains")));
    }

    [Fact]
    public void Only_a_train_limited_to_25_mph_or_less_is_a_slow_speed_train()
    {
        var layout = Guid.NewGuid();
        var engine = new SimulationEngine(NullLogger<SimulationEngine>.Instance);
        engine.RegisterLayout(layout);
        var fast = VirtualTrainState.CreateVirtual("Valley Passenger", "B1");
        var slow = VirtualTrainState.CreateVirtual("Way Freight", "B2");
        // Setting exactly 25 shows the limit is inclusive. The other train keeps whatever
        // MaxSpeedMph CreateVirtual gives it, and that value must not match.
        slow.MaxSpeedMph = 25;
        engine.GetState(layout)!.VirtualTrains.AddRange([fast, slow]);
        var service = new TrainDescriptionService(NullLogger<TrainDescriptionService>.Instance, engine);

        var slowSpeed = service.GetPredefinedTemplates().Single(t => t.Name == "Slow Speed");
        // FindMatchingTrains returns ids, and the list must hold only the slow train's id.
        Assert.Equal([slow.Id], service.FindMatchingTrains(layout, slowSpeed));
    }
}
