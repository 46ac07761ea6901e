/*
 * Registers the engine's default rules on a layout and evaluates them for a passenger train at a
 * station, checking the dwell and priority overrides that the matching rules produce.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Services.Simulation;

namespace NorraTia.Tests.Infrastructure.Simulation;

/// <summary>
/// The built-in schedule rules, registered on a layout and evaluated for one train.
/// </summary>
public class ScheduleRulesEngineTests
{
    [Fact]
    public void Default_rules_give_a_passenger_train_at_a_station_the_station_dwell_and_the_passenger_boost()
    {
        var layout = Guid.NewGuid();
        var engine = new SimulationEngine(NullLogger<SimulationEngine>.Instance);
        var occupancy = new BlockOccupancyService(engine);
        var rules = new ScheduleRulesEngine(NullLogger<ScheduleRulesEngine>.Instance,
            new ConditionsEngine(NullLogger<ConditionsEngine>.Instance, engine, occupancy));
        // The default rules are registered against this layout before evaluation.
        rules.ImportRules(layout, rules.GetDefaultRules());

        var result = rules.EvaluateRules(layout, new ScheduleRuleContext
        {
            TrainId = Guid.NewGuid(), FacilityType = "Station", TrainType = "Passenger", TrainPriority = 5
        });

        // The station rule sets a 60-second dwell. The passenger rule replaces the context's
        // priority 5 with 2.
        Assert.Equal(TimeSpan.FromSeconds(60), result.DwellTimeOverride);
        Assert.Equal(2, result.PriorityOverride);
    }
}
