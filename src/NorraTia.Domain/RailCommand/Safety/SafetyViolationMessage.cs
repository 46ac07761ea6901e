/*
 * Carries one safety violation for a named train, with its response and operations time.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Safety;

public record SafetyViolationMessage(
    SafetyViolationType ViolationType,
    string TrainName,
    string Message,
    ViolationResponseType Response,
    TimeSpan OpsTime);
