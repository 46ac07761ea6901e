using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Safety;

/// <summary>The outcome of a single arbitration evaluation.</summary>
public readonly record struct ThrottleArbitrationResult(
    int EffectiveThrottle,
    EThrottleAuthority WinningOrigin,
    ThrottleArbitrationReason Reason,
    bool IsHardStop = false);
