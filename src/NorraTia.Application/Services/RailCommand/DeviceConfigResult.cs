/*
 * Result of device configuration: success, plus optional manual-step flag and instructions.
 */
namespace NorraTia.Application.Services.RailCommand;

public record DeviceConfigResult(
    bool Success,
    bool ManualStepsRequired = false,
    string? Instructions = null);
