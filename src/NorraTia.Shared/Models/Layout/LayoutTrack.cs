using NorraTia.Shared.Models;
namespace NorraTia.Shared.Models.Layout;
// ============================================================================
// BASE CLASSES
// ============================================================================
/// <summary>
/// Base class for all layout track elements.
/// </summary>
public abstract class LayoutTrack
{
/// <summary>
/// Gets or sets the unique identifier (e.g., "TO1", "T5", "P3", "LX1").
/// For turnouts: "TO" + number
/// For points: "P" + number
/// For segments: "T" + number
/// For level crossings: "LX" + number
/// </summary>
public string Id { get; set; } = string.Empty;
/// <summary>
/// Gets or sets the identifier of the block this element belongs to.
/// </summary>
public string? BlockId { get; set; }
/// <summary>
/// Gets or sets whether this element is hidden.
/// </summary>
public bool Hidden { get; set; }
/// <summary>
/// Gets the connection point coordinates for the specified connection type.
/// </summary>
public abstract Point2D GetConnectionCoords(ConnectionType connectionType);
/// <summary>
/// Gets all available connection types for this element.
/// </summary>
public abstract IEnumerable<ConnectionType> GetConnectionTypes();
}
