using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Safety;

/// <summary>A single claim on the train's throttle, tagged with its arbitration origin.</summary>
public readonly record struct ThrottleRequest(
    EThrottleAuthority Origin,
    int RequestedThrottle,
    bool IsHardStop = false);
