namespace NorraTia.App.Services;

using System;

/// <summary>
/// One registered hardware connection for the current layout. <see cref="DriverType"/> is the
/// token that selects the transport; the <c>Can*</c> flags are that driver's advertised
/// capability; <see cref="IsPrimary"/> marks the primary connection; <see cref="IsClaimed"/> and
/// <see cref="ClaimedByMachine"/> record which machine currently holds the connection.
/// </summary>
public sealed record HardwareConnection(
    Guid Id,
    Guid LayoutId,
    string DriverType,
    string ConnectionString,
    string DisplayName,
    bool CanTrackPower,
    bool CanLocoControl,
    bool CanTurnoutControl,
    bool CanDetection,
    bool CanSignalControl,
    bool CanRailCom,
    bool CanProgramming,
    bool IsPrimary,
    bool IsEnabled,
    bool AutoConnect,
    int SortOrder,
    bool IsClaimed,
    string? ClaimedByMachine);

/// <summary>
/// The add/edit subset of a <see cref="HardwareConnection"/>: the driver choice, its endpoint,
/// the operator-editable capability flags, and placement. Identity (<c>Id</c>/<c>LayoutId</c>)
/// and claim columns are deliberately absent.
/// </summary>
public sealed record HardwareConnectionEdit(
    string DriverType,
    string ConnectionString,
    string DisplayName,
    bool CanTrackPower,
    bool CanLocoControl,
    bool CanTurnoutControl,
    bool CanDetection,
    bool CanSignalControl,
    bool CanRailCom,
    bool CanProgramming,
    bool IsPrimary,
    bool IsEnabled,
    bool AutoConnect,
    int SortOrder);
