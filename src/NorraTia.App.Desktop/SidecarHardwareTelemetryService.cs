using System.Net.Http.Json;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// App-layer <see cref="IHardwareTelemetryService"/> over the detached RailCommand sidecar's
/// live endpoints <c>GET /api/v1/health</c>, <c>/hardware</c>, <c>/throttles</c> (see
/// devDocs/NorraTia_RailCommandProtocolMappingGuide.md §3.2.1 "対象 REST サーフェス"). Every
/// failure path collapses to a null / empty result per the contract's never-throws guarantee.
/// </summary>
internal sealed class SidecarHardwareTelemetryService(HttpClient http) : IHardwareTelemetryService
{
    /// <summary>
    /// Wire names are snake_case and enums travel as strings, so a renamed DTO property or enum
    /// member silently stops matching the sidecar's JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public async Task<HostHealthView?> GetHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Only three exception types are caught, so any other failure still escapes to the
            // caller.
            var hardware = await http.GetFromJsonAsync<HardwareDto>("/api/v1/hardware", JsonOptions, cancellationToken);
            if (hardware is null)
                return null;

            // Offline is reported as Unknown, not a disconnected state, because a reachable
            // sidecar with the station down leaves the link undetermined.
            var linkState = hardware.CommandStationOnline
                ? HardwareLinkState.Connected
                : HardwareLinkState.Unknown;

            // best-effort extra field; a failure here must not downgrade the link verdict
            var dataMode = await TryReadDataModeAsync(cancellationToken);

            return new HostHealthView(
                LinkState: linkState,
                CommandStationName: hardware.CommandStationName,
                CommandStationOnline: hardware.CommandStationOnline,
                TrackPowerOn: hardware.TrackPowerOn,
                BoundSlotCount: hardware.BoundSlotCount,
                SlotPoolSize: hardware.SlotPoolSize,
                SampledAtUtc: hardware.SampledAt,
                DataMode: dataMode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // 接続不能 != エラー — sidecar not up yet / aborted request
            return null;
        }
    }

    public async Task<IReadOnlyList<ThrottleStateView>> GetThrottlesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A JSON null body maps to an empty list, the same result as an unreachable sidecar,
            // so callers cannot tell "no throttles" from "offline".
            var rows = await http.GetFromJsonAsync<List<ThrottleDto>>("/api/v1/throttles", JsonOptions, cancellationToken);
            if (rows is null)
                return [];

            return rows.ConvertAll(d => new ThrottleStateView(
                ThrottleId: d.ThrottleId,
                CabName: d.CabName,
                SpeedStep: d.SpeedStep,
                MaxSpeedStep: d.MaxSpeedStep,
                DirectionForward: d.DirectionForward,
                Mode: d.Mode,
                EmergencyStopActive: d.EmergencyStopActive));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return [];
        }
    }

    private async Task<string?> TryReadDataModeAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Catches everything, so a missing or malformed health endpoint only costs the data
            // mode and never fails the hardware result already read.
            var health = await http.GetFromJsonAsync<HealthDto>("/api/v1/health", JsonOptions, cancellationToken);
            return health?.DataMode;
        }
        catch
        {
            return null;
        }
    }

    // --- sidecar wire DTOs (file-local; mirror NorraTia.RailCommand.Protocol's view models,
    //     deliberately not referenced to keep App from depending on the detached sidecar module) ---

    private sealed record HealthDto(string Status, string Version, string? DataMode);

    /// <summary>
    /// Property order and names must stay aligned with the sidecar's hardware payload; a missing
    /// field binds to its default rather than throwing.
    /// </summary>
    private sealed record HardwareDto(
        string CommandStationName,
        bool CommandStationOnline,
        bool TrackPowerOn,
        int BoundSlotCount,
        int SlotPoolSize,
        DateTimeOffset SampledAt);

    /// <summary>
    /// Mode deserializes from the enum member name, so an unknown name raises JsonException and the
    /// whole list becomes empty.
    /// </summary>
    private sealed record ThrottleDto(
        string ThrottleId,
        string CabName,
        int SpeedStep,
        int MaxSpeedStep,
        bool DirectionForward,
        EOperatingMode Mode,
        bool EmergencyStopActive);
}
