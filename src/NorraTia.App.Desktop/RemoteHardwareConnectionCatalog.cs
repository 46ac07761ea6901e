/*
 * Exposes a layout's hardware connections through the signed-in backend client. Listing fetches
 * the connections for one layout and maps them to app models. Create and update send the same
 * field set built by ToBody, and delete needs only the connection id. Each method checks sign-in
 * first. A non-success status or a caught exception becomes an empty list or a failed write result
 * rather than a thrown exception.
 */
using System.Net.Http.Json;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;
using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Remote hardware-connection catalog — the desktop's Settings → Hardware over
/// /api/rc/hardware-connections so a master station can set up a field laptop to
/// scan (the cloud form a driver pulls at sign-in).
/// </summary>
internal sealed class RemoteHardwareConnectionCatalog : IHardwareConnectionCatalog
{
    private readonly BackendClient _backend;

    public RemoteHardwareConnectionCatalog(BackendClient backend) => _backend = backend;

    public async Task<IReadOnlyList<HardwareConnection>> ListAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // Signed-out returns the same empty list as a failed request, so callers cannot tell "no
        // connections" from "couldn't load".
        if (!_backend.IsSignedIn) return [];
        try
        {
            using var response = await _backend.GetAsync($"/api/rc/hardware-connections?layoutId={layoutId}", cancellationToken);
            if (!response.IsSuccessStatusCode) return [];
            // A JSON body of null deserializes to a null list, which is handed to the mapper
            // unchanged.
            var dtos = await response.Content.ReadFromJsonAsync<List<HardwareConnectionDto>>(BackendClient.JsonOptions, cancellationToken);
            return HardwareConnectionMapper.ToConnections(dtos);
        }
        catch
        {
            // The bare catch also swallows OperationCanceledException, so a cancelled token yields
            // an empty list rather than a cancellation.
            return [];
        }
    }

    public async Task<HardwareWriteResult> CreateAsync(Guid layoutId, HardwareConnectionEdit e, CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn) return HardwareWriteResult.Fail("Not signed in.");
        try
        {
            var body = ToBody(e);
            // Only creation adds layoutId to the body; update and delete identify the connection
            // by the id in the URL instead.
            body["layoutId"] = layoutId;
            using var response = await _backend.PostAsync("/api/rc/hardware-connections", body, cancellationToken);
            // The numeric status code is put into the message, so a 409 reads "Couldn't save the
            // connection (409).".
            return response.IsSuccessStatusCode
                ? HardwareWriteResult.Ok()
                : HardwareWriteResult.Fail($"Couldn't save the connection ({(int)response.StatusCode}).");
        }
        catch (Exception ex)
        {
            // The exception message becomes the user-facing failure text, and this includes a
            // cancellation.
            return HardwareWriteResult.Fail(ex.Message);
        }
    }

    public async Task<HardwareWriteResult> UpdateAsync(Guid connectionId, HardwareConnectionEdit e, CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn) return HardwareWriteResult.Fail("Not signed in.");
        try
        {
            // The full edited field set is sent, not just the changed fields.
            using var response = await _backend.PutAsync($"/api/rc/hardware-connections/{connectionId}", ToBody(e), cancellationToken);
            return response.IsSuccessStatusCode
                ? HardwareWriteResult.Ok()
                : HardwareWriteResult.Fail($"Couldn't update the connection ({(int)response.StatusCode}).");
        }
        catch (Exception ex)
        {
            return HardwareWriteResult.Fail(ex.Message);
        }
    }

    public async Task<HardwareWriteResult> DeleteAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn) return HardwareWriteResult.Fail("Not signed in.");
        try
        {
            using var response = await _backend.DeleteAsync($"/api/rc/hardware-connections/{connectionId}", cancellationToken);
            return response.IsSuccessStatusCode
                ? HardwareWriteResult.Ok()
                : HardwareWriteResult.Fail($"Couldn't delete the connection ({(int)response.StatusCode}).");
        }
        catch (Exception ex)
        {
            return HardwareWriteResult.Fail(ex.Message);
        }
    }

    // The cloud capability flags are the granular Can* set.
    private static Dictionary<string, object?> ToBody(HardwareConnectionEdit e) => new()
    {
        ["driverType"] = e.DriverType,
        ["connectionString"] = e.ConnectionString,
        ["displayName"] = e.DisplayName,
        ["canTrackPower"] = e.CanTrackPower,
        ["canLocoControl"] = e.CanLocoControl,
        ["canTurnoutControl"] = e.CanTurnoutControl,
        ["canDetection"] = e.CanDetection,
        ["canSignalControl"] = e.CanSignalControl,
        ["canRailCom"] = e.CanRailCom,
        ["canProgramming"] = e.CanProgramming,
        ["isPrimary"] = e.IsPrimary,
        ["isEnabled"] = e.IsEnabled,
        ["autoConnect"] = e.AutoConnect,
        ["sortOrder"] = e.SortOrder,
        // Mark the change as originating from the desktop app.
        ["source"] = "desktop",
    };
}
