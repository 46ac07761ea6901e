/*
 * Holds the device states a route release requires alongside conflicting target states, and splits
 * the devices by kind on demand.
 */
namespace NorraTia.Domain.RailCommand.Routing;

/// <summary>
/// Erforderliche Geraetezustaende einer Freigabe samt widerspruechlicher Soll-Zustaende.
/// </summary>
public sealed record RequiredDevicePositions(
    IReadOnlyList<RequiredDevicePosition> Devices,
    IReadOnlyList<DevicePositionConflict> Conflicts)
{
    public static RequiredDevicePositions Empty { get; } = new([], []);

    /// <summary>
    /// Each access filters Devices into a new list; devices that are neither Turnout nor Crossing
    /// appear in neither view.
    /// </summary>
    public IReadOnlyList<RequiredDevicePosition> Turnouts =>
        Devices.Where(static d => d.Kind == RequiredDeviceKind.Turnout).ToList();

    public IReadOnlyList<RequiredDevicePosition> Crossings =>
        Devices.Where(static d => d.Kind == RequiredDeviceKind.Crossing).ToList();
}
