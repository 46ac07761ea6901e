/*
 * Each method turns a UI request about a layout's hardware connections into a query or command,
 * sends it through the dispatcher and converts the outcome. The list query's results go through
 * HardwareConnectionMapper. Create, update and delete reduce the dispatcher's result to a
 * HardwareWriteResult, using a fixed message when a failure carries none. Every write is tagged
 * with "desktop" as its source.
 */
using NorraTia.App.Services;
using NorraTia.Application.Common;
using NorraTia.Application.Commands.RailCommand;
using NorraTia.Application.Queries.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Desktop local-mode <see cref="IHardwareConnectionCatalog"/>. Dispatches the
/// hardware-connection queries/commands through the local
/// <see cref="IDispatcher"/> and adapts the results to the UI-friendly
/// <see cref="HardwareConnection"/> shapes.
/// </summary>
internal sealed class DesktopHardwareConnectionCatalog : IHardwareConnectionCatalog
{
    private readonly IDispatcher _dispatcher;

    public DesktopHardwareConnectionCatalog(IDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public async Task<IReadOnlyList<HardwareConnection>> ListAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // The dispatcher call is not wrapped in a try, so a failing query reaches the caller as an
        // exception rather than as an empty list.
        var dtos = await _dispatcher.QueryAsync(
            new GetHardwareConnectionsQuery { LayoutId = layoutId },
            cancellationToken);

        return HardwareConnectionMapper.ToConnections(dtos);
    }

    public async Task<HardwareWriteResult> CreateAsync(
        Guid layoutId,
        HardwareConnectionEdit edit,
        CancellationToken cancellationToken = default)
    {
        // Each field of the edit is copied one-to-one onto the command. A new field on
        // HardwareConnectionEdit needs a matching assignment here and in UpdateAsync, or the
        // command keeps that property's default value.
        var result = await _dispatcher.SendAsync(new CreateHardwareConnectionCommand
        {
            LayoutId = layoutId,
            DriverType = edit.DriverType,
            ConnectionString = edit.ConnectionString,
            DisplayName = edit.DisplayName,
            CanTrackPower = edit.CanTrackPower,
            CanLocoControl = edit.CanLocoControl,
            CanTurnoutControl = edit.CanTurnoutControl,
            CanDetection = edit.CanDetection,
            CanSignalControl = edit.CanSignalControl,
            CanRailCom = edit.CanRailCom,
            CanProgramming = edit.CanProgramming,
            IsPrimary = edit.IsPrimary,
            IsEnabled = edit.IsEnabled,
            AutoConnect = edit.AutoConnect,
            SortOrder = edit.SortOrder,
            Source = "desktop"
        }, cancellationToken);

        // The fallback message is used only when ErrorMessage is null; an empty string is passed
        // through unchanged.
        return result.Success
            ? HardwareWriteResult.Ok()
            : HardwareWriteResult.Fail(result.ErrorMessage ?? "Couldn't save the connection.");
    }

    public async Task<HardwareWriteResult> UpdateAsync(
        Guid connectionId,
        HardwareConnectionEdit edit,
        CancellationToken cancellationToken = default)
    {
        // Update identifies the connection by its own id instead of a layout id, and otherwise
        // sends the same fields as CreateAsync.
        var result = await _dispatcher.SendAsync(new UpdateHardwareConnectionCommand
        {
            ConnectionId = connectionId,
            DriverType = edit.DriverType,
            ConnectionString = edit.ConnectionString,
            DisplayName = edit.DisplayName,
            CanTrackPower = edit.CanTrackPower,
            CanLocoControl = edit.CanLocoControl,
            CanTurnoutControl = edit.CanTurnoutControl,
            CanDetection = edit.CanDetection,
            CanSignalControl = edit.CanSignalControl,
            CanRailCom = edit.CanRailCom,
            CanProgramming = edit.CanProgramming,
            IsPrimary = edit.IsPrimary,
            IsEnabled = edit.IsEnabled,
            AutoConnect = edit.AutoConnect,
            SortOrder = edit.SortOrder,
            Source = "desktop"
        }, cancellationToken);

        return result.Success
            ? HardwareWriteResult.Ok()
            : HardwareWriteResult.Fail(result.ErrorMessage ?? "Couldn't update the connection.");
    }

    public async Task<HardwareWriteResult> DeleteAsync(
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        // Delete sends only the connection id and the same source tag as the other writes.
        var result = await _dispatcher.SendAsync(new DeleteHardwareConnectionCommand
        {
            ConnectionId = connectionId,
            Source = "desktop"
        }, cancellationToken);

        return result.Success
            ? HardwareWriteResult.Ok()
            : HardwareWriteResult.Fail(result.ErrorMessage ?? "Couldn't delete the connection.");
    }
}
