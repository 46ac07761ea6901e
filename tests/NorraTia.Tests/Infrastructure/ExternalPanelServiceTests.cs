/*
 * Connects a real PanelControlService to ExternalPanelService. It registers a toggle switch and a
 * fascia panel, binds hardware address 3 as an input and address 7 as an LED output, then sends
 * one button press. After two ticks it reads the control's state and the panel's queued output
 * commands. Finally it sends a press on an address that has no binding.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Services.Simulation;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// A fascia panel's hardware input drives a switchboard control, and the control's state is sent
/// back to the panel's outputs.
/// </summary>
public class ExternalPanelServiceTests
{
    [Fact]
    public void Toggle_input_flips_the_switch_and_queues_its_lamp_output_once()
    {
        var layout = Guid.NewGuid();
        var panels = new PanelControlService(NullLogger<PanelControlService>.Instance);
        var control = panels.RegisterControl(layout, new PanelControlRegistration { Name = "Main power", Type = PanelControlType.ToggleSwitch });
        var external = new ExternalPanelService(NullLogger<ExternalPanelService>.Instance, panels);
        var panel = external.RegisterPanel(layout, new ExternalPanelRegistration { Name = "Fascia" });
        // A button press at address 3 is bound to the control with the ToggleToggle action.
        external.BindInput(layout, panel.Id, new ExternalInputBinding
        {
            HardwareAddress = 3, InputType = HardwareInputType.ButtonPress,
            TargetControlId = control.Id, Action = ExternalInputAction.ToggleToggle
        });
        external.BindOutput(layout, panel.Id, new ExternalOutputBinding
        {
            HardwareAddress = 7, OutputType = HardwareOutputType.Led, SourceControlId = control.Id,
            Condition = ExternalOutputCondition.ControlIsOn, OnTrueValue = true, OnFalseValue = false
        });

        var result = external.ProcessHardwareInput(layout, panel.Id,
            new HardwareInputEvent { HardwareAddress = 3, InputType = HardwareInputType.ButtonPress });
        // Two ticks run, yet Single expects one queued LED command. The output is not queued again
        // on the second tick while the control stays on.
        external.ProcessTick(layout, TimeSpan.FromMilliseconds(100));
        external.ProcessTick(layout, TimeSpan.FromMilliseconds(100));

        Assert.True(result.Success);
        Assert.True(panels.GetControlState(layout, control.Id).IsOn);
        var output = Assert.Single(external.GetPendingOutputCommands(layout, panel.Id));
        Assert.Equal(7, output.HardwareAddress);
        // The value is OnTrueValue because the ControlIsOn condition holds once the press has
        // turned the switch on.
        Assert.Equal(true, output.Value);

        // Address 4 has no input binding, so processing reports failure instead of throwing.
        var unbound = external.ProcessHardwareInput(layout, panel.Id,
            new HardwareInputEvent { HardwareAddress = 4, InputType = HardwareInputType.ButtonPress });
        Assert.False(unbound.Success);
    }
}
