/*
 * Turns a hardware capability profile into raw commands sent through the injected adapter. The
 * configure and restore calls follow the same flow. A profile without realtime support gets a
 * result that asks for manual work, and no command is sent. Otherwise each step goes out in order.
 * Violation handling sends an emergency stop only for the matching response type.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Commands;

namespace NorraTia.Infrastructure.Services.RailCommand;

// Purpose: Applies device configuration and reset steps through the hardware adapter when the
// device supports realtime configuration, and responds to violations with hardware commands.
public class HardwareEnforcementService : IHardwareEnforcementService
{
    private readonly IHardwareAdapter _hardwareAdapter;

    public HardwareEnforcementService(IHardwareAdapter hardwareAdapter)
    {
        _hardwareAdapter = hardwareAdapter;
    }

    public async Task<DeviceConfigResult> ConfigureDeviceAsync(NorraTia.Domain.Entities.RailCommand.HardwareCapabilityProfile profile, CancellationToken ct)
    {
        // The result carries success false and manual-needed true, with the profile's own
        // instructions, or a default text if it has none.
        if (!profile.SupportsRealtimeConfig)
            return new DeviceConfigResult(false, true, profile.ManualInstructions ?? "Manual configuration required.");

        // Each step is awaited before the next one goes out. If the adapter throws, the remaining
        // steps are skipped and the exception reaches the caller in place of a result.
        foreach (var s in profile.GetConfigurationSteps())
            await _hardwareAdapter.SendCommandAsync(new RawHardwareCommand(s.Protocol, s.Command), ct);

        return new DeviceConfigResult(true, false, null);
    }

    public async Task<DeviceConfigResult> RestoreDeviceDefaultsAsync(NorraTia.Domain.Entities.RailCommand.HardwareCapabilityProfile profile, CancellationToken ct)
    {
        if (!profile.SupportsRealtimeConfig)
            return new DeviceConfigResult(false, true, profile.ManualInstructions ?? "Manual reset required.");

        foreach (var s in profile.GetResetSteps())
            await _hardwareAdapter.SendCommandAsync(new RawHardwareCommand(s.Protocol, s.Command), ct);

        return new DeviceConfigResult(true, false, null);
    }

    public void HandleViolation(ViolationResponseType response, int dccAddress, CancellationToken ct)
    {
        // Enforce an emergency stop when the response calls for it.
        if (response == ViolationResponseType.EnforceEmergencyStop)
        {
            // Only EnforceEmergencyStop sends anything here. Every other response type returns
            // without contacting the hardware.
            var command = new ThrottleCommand(null, 0, Direction.Forward) { IsEmergencyStop = true };
            // The method is void, so it blocks until the adapter's send completes. Send failures
            // are thrown straight to the caller.
            _hardwareAdapter.SendCommandAsync(command, ct).GetAwaiter().GetResult();
        }
    }
}
