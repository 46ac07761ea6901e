/*
 * Exercises ConditionsEngine in two roles: as the source of a conditional interlock, and as a
 * runner for JSON operation scripts. Create wires one SimulationEngine into both
 * BlockOccupancyService and ConditionsEngine, so the conditions see the occupancy reported through
 * the first. In the interlocking test, every change of state is followed by a ProcessTick before
 * permission is asked for. The script test traces a variable through a counting loop, a break, a
 * prerequisite and a failing last step.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Services.Simulation;

namespace NorraTia.Tests.Infrastructure.Simulation;

/// <summary>
/// Layout-logic conditions over the simulation state, as the interlocking reads them, and operation
/// scripts run from JSON.
/// </summary>
public class ConditionsEngineTests
{
    /// <summary>
    /// Returns all three services sharing one engine; each test takes the pieces it needs.
    /// </summary>
    private static (SimulationEngine Engine, BlockOccupancyService Occupancy, ConditionsEngine Conditions) Create()
    {
        var engine = new SimulationEngine(NullLogger<SimulationEngine>.Instance);
        var occupancy = new BlockOccupancyService(engine);
        return (engine, occupancy, new ConditionsEngine(NullLogger<ConditionsEngine>.Instance, engine, occupancy));
    }

    [Fact]
    public void Interlocking_refuses_the_turnout_while_the_conditions_block_is_occupied()
    {
        var layout = Guid.NewGuid();
        var (_, occupancy, conditions) = Create();
        var interlocking = new InterlockingService(NullLogger<InterlockingService>.Instance, conditions);
        // The lock holds T1 while B5 is occupied and the override variable does not equal true.
        interlocking.RegisterInterlock(layout, new InterlockRegistration
        {
            Type = InterlockType.ConditionalLock, SourceElementId = "B5", TargetElementId = "T1",
            Description = "Hold T1 while the main is fouled",
            Condition = ConditionExpression.And(
                new ConditionExpression { Type = ConditionType.BlockOccupied, BlockId = "B5" },
                ConditionExpression.Not(new ConditionExpression { Type = ConditionType.VariableEquals, VariableName = "override", Value = true }))
        });

        // With B5 occupied and override unset, both sides of the And are true, so the throw of T1
        // is refused.
        occupancy.ReportSensorValue(layout, "B5", "ACTIVE");
        interlocking.ProcessTick(layout, TimeSpan.FromMilliseconds(100));
        Assert.False(interlocking.RequestPermission(layout, "T1", "Throw").Permitted);

        conditions.SetVariable(layout, "Override", true);   // names ignore case
        // Override now equals true, so the Not is false and so is the And; after this tick the
        // throw is permitted.
        interlocking.ProcessTick(layout, TimeSpan.FromMilliseconds(100));
        Assert.True(interlocking.RequestPermission(layout, "T1", "Throw").Permitted);
    }

    [Fact]
    public async Task Script_counts_in_a_loop_until_its_selection_breaks_out()
    {
        var layout = Guid.NewGuid();
        var (_, _, conditions) = Create();
        // cars starts at 0 and rises by 1 on each loop pass. On the third pass it reaches 3, which
        // is greater than 2, so the Selection runs Break and the loop ends after 3 of its 10
        // passes. The prerequisite range 3 to 3 then holds, so SetTurnout runs and fails.
        const string script = """
            [
              { "type": "SetVariable", "variableName": "cars", "value": 0 },
              { "type": "CountingLoop", "loopCount": 10, "children": [
                  { "type": "IncrementVariable", "variableName": "cars" },
                  { "type": "Selection",
                    "condition": { "type": "VariableGreaterThan", "variableName": "cars", "value": 2 },
                    "children": [ { "type": "Break" } ] }
              ] },
              { "type": "Prerequisite", "condition": { "type": "VariableInRange", "variableName": "cars", "value": 3, "value2": 3 } },
              { "type": "SetTurnout", "value": "Diverging" }
            ]
            """;

        var result = await conditions.ExecuteScriptAsync(layout, script, new OperationContext());

        // The variable reads back as the double 3.0.
        Assert.Equal(3.0, conditions.GetVariable(layout, "cars"));
        Assert.False(result.Success);   // the last operation names no turnout
        Assert.StartsWith("SetTurnout", result.Message);
    }
}
