/*
 * Event data for a hardware command, with its source, DCC address and raw payload.
 */
namespace NorraTia.Application.Services.RailCommand;

using NorraTia.Domain.Enums.RailCommand;

public record HardwareCommandDetectedArgs(
    CommandSourceType Source,
    int DccAddress,
    string CommandType,
    string RawData);
