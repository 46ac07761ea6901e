using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Services;

/// <summary>Immutable throttle state.</summary>
public sealed record ThrottleStateView(
    string ThrottleId,
    string CabName,
    int SpeedStep,
    int MaxSpeedStep,
    bool DirectionForward,
    EOperatingMode Mode,
    bool EmergencyStopActive);
