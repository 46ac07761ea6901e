/*
 * Drives panel actions through ActionDispatchService into the simulation engine and checks their
 * effect on a virtual train. The first test starts at a registered pushbutton: PanelControlService
 * hands the button's bound actions to the dispatcher. An action with no delay runs at once, and a
 * delayed one waits in a per-layout queue until ProcessTick calls have added up enough elapsed
 * time. The second test calls the dispatcher directly to see which action types count as executed,
 * which as skipped, and how a missing train becomes an error.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Services.Simulation;

namespace NorraTia.Tests.Infrastructure.Simulation;

/// <summary>
/// Panel actions handed to the simulation engine, at once or after their delay.
/// </summary>
public class ActionDispatchServiceTests
{
    [Fact]
    public void Pressing_a_panel_button_sets_the_train_speed_and_its_delayed_stop_runs_on_a_later_tick()
    {
        var layout = Guid.NewGuid();
        var engine = new SimulationEngine(NullLogger<SimulationEngine>.Instance);
        // The layout must be registered before GetState returns a state; the null-forgiving
        // operator assumes it does.
        engine.RegisterLayout(layout);
        var train = VirtualTrainState.CreateVirtual("Local 12", "B1");
        engine.GetState(layout)!.AddVirtualTrain(train);
        var dispatch = new ActionDispatchService(NullLogger<ActionDispatchService>.Instance, engine);
        var panel = new PanelControlService(NullLogger<PanelControlService>.Instance, dispatch);
        var button = panel.RegisterControl(layout, new PanelControlRegistration
        {
            Name = "Depart", Type = PanelControlType.Pushbutton,
            Actions =
            [
                new PanelBoundAction { ActionType = PanelActionType.SetSpeed, TargetId = train.Id.ToString(), Value = 40 },
                new PanelBoundAction { ActionType = PanelActionType.SetSpeed, TargetId = train.Id.ToString(), Value = 0, DelayMs = 500 }
            ]
        });

        var pressed = panel.PressButton(layout, button.Id);

        // Only the undelayed SetSpeed counts as executed; the 500 ms stop is queued instead, so
        // one action is pending.
        Assert.Equal(1, pressed.ActionsExecuted);
        Assert.Equal(40, train.CurrentSpeed);
        Assert.Equal(1, dispatch.GetPendingActionCount(layout));
        // 300 ms is short of the 500 ms delay, so the train keeps speed 40.
        dispatch.ProcessTick(layout, TimeSpan.FromMilliseconds(300));
        Assert.Equal(40, train.CurrentSpeed);
        // The second tick brings the total to 600 ms, past 500, so the stop runs and the queue
        // empties.
        dispatch.ProcessTick(layout, TimeSpan.FromMilliseconds(300));
        Assert.Equal(0, train.CurrentSpeed);
        Assert.Equal(0, dispatch.GetPendingActionCount(layout));
    }

    [Fact]
    public void Unperformed_types_are_skipped_and_an_action_without_its_train_fails_the_result()
    {
        var layout = Guid.NewGuid();
        var engine = new SimulationEngine(NullLogger<SimulationEngine>.Instance);
        engine.RegisterLayout(layout);
        var dispatch = new ActionDispatchService(NullLogger<ActionDispatchService>.Instance, engine);

        // The two actions yield one executed and one skipped, and Success stays true.
        var ok = dispatch.ExecuteActions(layout,
        [
            new PanelBoundAction { ActionType = PanelActionType.PlaySound, SoundId = "horn" },
            new PanelBoundAction { ActionType = PanelActionType.ReverseDirection },
        ], new ActionContext { TrainId = Guid.NewGuid() });
        // SetSpeed with neither a TargetId nor a context train fails, and the error text begins
        // with the action type.
        var failed = dispatch.ExecuteAction(layout, new PanelBoundAction { ActionType = PanelActionType.SetSpeed, Value = 20 });

        Assert.True(ok.Success);
        Assert.Equal((1, 1), (ok.ActionsExecuted, ok.ActionsSkipped));
        Assert.False(failed.Success);
        Assert.Equal(["SetSpeed: no train given"], failed.Errors);
    }
}
