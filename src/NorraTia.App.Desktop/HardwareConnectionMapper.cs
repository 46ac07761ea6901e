/*
 * Copies Application hardware connection DTOs field by field into App-layer HardwareConnection
 * records, with no conversion or validation of any value.
 */
using NorraTia.App.Services;
using AppHw = NorraTia.App.Services;
using AppDto = NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Maps Application <see cref="AppDto.HardwareConnectionDto"/> values to App-layer
/// <see cref="AppHw.HardwareConnection"/> values. Plain class (no EF Core / HTTP deps).
/// </summary>
internal static class HardwareConnectionMapper
{
    /// <summary>
    /// A null sequence gives an empty array; otherwise the mapped items are collected into a new
    /// list, so the source is enumerated once.
    /// </summary>
    public static IReadOnlyList<AppHw.HardwareConnection> ToConnections(IEnumerable<AppDto.HardwareConnectionDto>? dtos)
        => dtos is null
            ? Array.Empty<AppHw.HardwareConnection>()
            : dtos.Select(ToConnection).ToList();

    /// <summary>
    /// Every field is passed by name, so a field added to either type must also be added here.
    /// </summary>
    public static AppHw.HardwareConnection ToConnection(AppDto.HardwareConnectionDto d) => new(
        Id: d.Id,
        LayoutId: d.LayoutId,
        DriverType: d.DriverType,
        ConnectionString: d.ConnectionString,
        DisplayName: d.DisplayName,
        CanTrackPower: d.CanTrackPower,
        CanLocoControl: d.CanLocoControl,
        CanTurnoutControl: d.CanTurnoutControl,
        CanDetection: d.CanDetection,
        CanSignalControl: d.CanSignalControl,
        CanRailCom: d.CanRailCom,
        CanProgramming: d.CanProgramming,
        IsPrimary: d.IsPrimary,
        IsEnabled: d.IsEnabled,
        AutoConnect: d.AutoConnect,
        SortOrder: d.SortOrder,
        IsClaimed: d.IsClaimed,
        ClaimedByMachine: d.ClaimedByMachine);
}
