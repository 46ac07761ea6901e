/*
 * Sets up a hardware device from a capability profile, restores its defaults, and applies a chosen
 * violation response to one DCC address.
 */
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

public interface IHardwareEnforcementService
{
    Task<DeviceConfigResult> ConfigureDeviceAsync(HardwareCapabilityProfile profile, CancellationToken ct);
    Task<DeviceConfigResult> RestoreDeviceDefaultsAsync(HardwareCapabilityProfile profile, CancellationToken ct);
    /// <summary>
    /// Unlike the other two members, this one is synchronous and returns nothing.
    /// </summary>
    void HandleViolation(Domain.Enums.RailCommand.ViolationResponseType response, int dccAddress, CancellationToken ct);
}
