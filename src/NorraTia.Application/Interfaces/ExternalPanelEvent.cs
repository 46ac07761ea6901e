/*
 * Carries one event from an external panel: which panel and event type, a hardware address with
 * its value, and an optional control id.
 */
namespace NorraTia.Application.Interfaces;

public class ExternalPanelEvent
{
    public string PanelName { get; init; } = string.Empty;
    public Guid PanelId { get; init; }
    public ExternalPanelEventType EventType { get; init; }
    public int HardwareAddress { get; init; }
    /// <summary>
    /// Declared non-null with default!, yet it stays null unless an initializer sets it.
    /// </summary>
    public object Value { get; init; } = default!;
    public Guid? ControlId { get; init; }
    /// <summary>
    /// Stamped with the UTC time of construction unless the creator supplies one.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}
