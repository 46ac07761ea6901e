using NorraTia.Shared.Models;
namespace NorraTia.Shared.Models.Layout;
/// <summary>
/// Unified layout model for all versions/import formats.
/// Contains both structure (for DCC++EX generation) and visual (for rendering).
/// </summary>
public class JmriLayout
{
/// <summary>
/// Gets or sets the source format of the imported layout.
/// </summary>
public JmriPanelFormat SourceFormat { get; set; }
// Identity
public string JmriVersion { get; set; } = ""; // "4.28", "5.14", etc.
public string Name { get; set; } = "Layout";
// Dimensions
public float Width { get; set; } = 1200;
public float Height { get; set; } = 800;
public float GridSize { get; set; } = 10;
// Appearance
public string BackgroundColor { get; set; } = "#f0f0f0";
// Track elements (conversion model - for DCC++EX + renderer)
public List<LayoutTurnout> Turnouts { get; set; } = new();
public List<PositionablePoint> Points { get; set; } = new();
public List<TrackSegment> TrackSegments { get; set; } = new();
public List<LevelXing> LevelCrossings { get; set; } = new();
public List<LayoutTurntable> Turntables { get; set; } = new();
// JMRI spec coverage models
public List<JmriPanel> Panels { get; set; } = new();
public List<JmriTextLabel> TextLabels { get; set; } = new();
public List<JmriSensorIcon> SensorIcons { get; set; } = new();
public List<JmriLightIcon> LightIcons { get; set; } = new();
public List<JmriSignalHeadIcon> SignalHeadIcons { get; set; } = new();
public List<JmriSignalMastIcon> SignalMastIcons { get; set; } = new();
public List<JmriSlipTurnoutIcon> SlipTurnoutIcons { get; set; } = new();
public List<JmriIndicatorTrackIcon> IndicatorTrackIcons { get; set; } = new();
public List<JmriIndicatorTurnoutIcon> IndicatorTurnoutIcons { get; set; } = new();
public List<JmriBlockContentsIcon> BlockContentsIcons { get; set; } = new();
public List<JmriMemoryIcon> MemoryIcons { get; set; } = new();
public List<JmriReporterIcon> ReporterIcons { get; set; } = new();
public List<JmriLinkingLabel> LinkingLabels { get; set; } = new();
public List<JmriLocoIcon> LocoIcons { get; set; } = new();
public List<JmriAnalogClockIcon> AnalogClocks { get; set; } = new();
public List<JmriGenericIcon> GenericIcons { get; set; } = new();
// Logical model
public List<JmriSensor> Sensors { get; set; } = new();
public List<JmriTurnoutDef> TurnoutDefs { get; set; } = new();
public List<JmriSignalHead> SignalHeads { get; set; } = new();
public List<JmriSignalMast> SignalMasts { get; set; } = new();
public List<JmriBlock> Blocks { get; set; } = new();
public List<JmriRoute> Routes { get; set; } = new();
public List<JmriLight> Lights { get; set; } = new();
// Element ID counters (private)
private int _turnoutCounter = 1;
private int _pointCounter = 1;
private int _segmentCounter = 1;
private int _xingCounter = 1;
private int _turntableCounter = 1;
/// <summary>
/// Initialize derived properties after construction.
/// </summary>
public void Initialize()
{
// Set layout reference on all track segments
foreach (var segment in TrackSegments)
{
// Segments loaded straight into TrackSegments never pass through AddTrackSegment, so their layout
// reference has to be set here.
segment.SetLayout(this);
}
// Update counters from imported data
if (Turnouts.Count > 0)
{
// Call this after import and before any Add call. Otherwise numbering restarts at 1 and new ids
// repeat imported ones. For example, TO3, TO7 and X1 give 3, 7 and 0, so the next turnout becomes
// TO8.
_turnoutCounter = Turnouts.Max(t => ExtractNumber(t.Id, "TO")) + 1;
}
if (Points.Count > 0)
{
_pointCounter = Points.Max(p => ExtractNumber(p.Id, "P")) + 1;
}
if (TrackSegments.Count > 0)
{
// Segment ids use the prefix "T", so "T12" yields 12. An id such as "TO5" yields 0 here because
// "O5" does not parse.
_segmentCounter = TrackSegments.Max(s => ExtractNumber(s.Id, "T")) + 1;
}
if (LevelCrossings.Count > 0)
{
_xingCounter = LevelCrossings.Max(x => ExtractNumber(x.Id, "LX")) + 1;
}
if (Turntables.Count > 0)
{
_turntableCounter = Turntables.Max(t => ExtractNumber(t.Id, "TT")) + 1;
}
}
/// <summary>
/// Returns 0 when the prefix is absent or the rest is not an integer, so such ids never raise a
/// counter.
/// </summary>
private static int ExtractNumber(string id, string prefix)
{
if (id.StartsWith(prefix) && int.TryParse(id.Substring(prefix.Length), out int num))
{
return num;
}
return 0;
}
/// <summary>
/// Get any track element by ID.
/// </summary>
public LayoutTrack? GetTrackById(string id)
{
// The lists are searched in this order and the first match wins if an id repeats. Track segment
// ids are not searched and give null.
return Turnouts.FirstOrDefault(t => t.Id == id) as LayoutTrack
?? Points.FirstOrDefault(p => p.Id == id) as LayoutTrack
?? LevelCrossings.FirstOrDefault(x => x.Id == id) as LayoutTrack
?? Turntables.FirstOrDefault(t => t.Id == id);
}
/// <summary>
/// Add a turnout to the layout.
/// </summary>
public LayoutTurnout AddTurnout(TurnoutType type, Point2D center, float rotation = 0)
{
// The counter is post-incremented, so after the id is taken it holds the next free number.
var turnout = new LayoutTurnout
{
Id = $"TO{_turnoutCounter++}",
Type = type,
Center = center,
Rotation = rotation
};
Turnouts.Add(turnout);
return turnout;
}
/// <summary>
/// Add a positionable point to the layout.
/// </summary>
public PositionablePoint AddPoint(PointType type, Point2D position)
{
var point = new PositionablePoint
{
Id = $"P{_pointCounter++}",
Type = type,
Position = position
};
Points.Add(point);
return point;
}
/// <summary>
/// Add a track segment between two layout elements.
/// </summary>
public TrackSegment AddTrackSegment(
string connect1Name,
ConnectionType connect1Type,
string connect2Name,
ConnectionType connect2Type)
{
var segment = new TrackSegment
{
Id = $"T{_segmentCounter++}",
Connect1Name = connect1Name,
Connect1Type = connect1Type,
Connect2Name = connect2Name,
Connect2Type = connect2Type
};
segment.SetLayout(this);
TrackSegments.Add(segment);
// Update connection tracking on connected elements
UpdateElementConnection(connect1Name, connect1Type, segment.Id);
UpdateElementConnection(connect2Name, connect2Type, segment.Id);
return segment;
}
/// <summary>
/// Add a level crossing.
/// </summary>
public LevelXing AddLevelCrossing(Point2D center)
{
var crossing = new LevelXing
{
Id = $"LX{_xingCounter++}",
Center = center
};
LevelCrossings.Add(crossing);
return crossing;
}
private void UpdateElementConnection(string elementId, ConnectionType connectionType, string segmentId)
{
var element = GetTrackById(elementId);
if (element is LayoutTurnout turnout)
{
// A turnout keeps one segment per connection type, so this replaces whatever that slot held.
turnout.SetConnection(connectionType, segmentId);
}
else if (element is PositionablePoint point)
{
// Points take the segment id without a connection type, so several segments can meet at one point.
point.AddConnection(segmentId);
}
else if (element is LevelXing xing)
{
xing.SetConnection(connectionType, segmentId);
}
}
/// <summary>
/// Remove a track segment and clear connection references.
/// </summary>
public void RemoveTrackSegment(string segmentId)
{
var segment = TrackSegments.FirstOrDefault(s => s.Id == segmentId);
// An unknown segment id leaves the layout unchanged.
if (segment == null) return;
// Clear connections on both ends
ClearElementConnection(segment.Connect1Name, segment.Connect1Type, segmentId);
ClearElementConnection(segment.Connect2Name, segment.Connect2Type, segmentId);
TrackSegments.Remove(segment);
}
private void ClearElementConnection(string elementId, ConnectionType connectionType, string segmentId)
{
var element = GetTrackById(elementId);
if (element is LayoutTurnout turnout)
{
turnout.SetConnection(connectionType, null);
}
else if (element is PositionablePoint point)
{
// For a point only this segment's id is removed, and its other connections stay.
point.RemoveConnection(segmentId);
}
else if (element is LevelXing xing)
{
xing.SetConnection(connectionType, null);
}
}
/// <summary>
/// Get all open (unconnected) connections in the layout.
/// </summary>
public IEnumerable<(LayoutTrack Element, ConnectionType Type, Point2D Position)> GetOpenConnections()
{
// Check turnouts
foreach (var turnout in Turnouts)
{
// The sequence is lazy. Adding or removing turnouts, points or crossings while it is being
// enumerated makes the List enumeration throw.
foreach (var connType in turnout.GetConnectionTypes())
{
if (!turnout.IsConnected(connType))
{
yield return (turnout, connType, turnout.GetConnectionCoords(connType));
}
}
}
// Check points
foreach (var point in Points)
{
if (point.CanConnect)
{
// A point is reported once, at its own position, for as long as CanConnect holds.
yield return (point, ConnectionType.POS_POINT, point.Position);
}
}
// Check level crossings
foreach (var xing in LevelCrossings)
{
foreach (var connType in xing.GetConnectionTypes())
{
if (!xing.IsConnected(connType))
{
yield return (xing, connType, xing.GetConnectionCoords(connType));
}
}
}
}
/// <summary>
/// Find the nearest open connection to a point.
/// </summary>
public (LayoutTrack Element, ConnectionType Type, float Distance)?
FindNearestOpenConnection(Point2D position, float maxDistance = 15.0f, string? excludeElementId = null)
{
(LayoutTrack Element, ConnectionType Type, float Distance)? nearest = null;
foreach (var (element, type, coords) in GetOpenConnections())
{
// Lets a caller skip the element it is dragging, so that element's own ends are never matched.
if (excludeElementId != null && element.Id == excludeElementId)
continue;
float dx = coords.X - position.X;
float dy = coords.Y - position.Y;
// Straight-line distance. For example, an offset of (3, 4) gives 5, which is inside the default
// 15.
float dist = MathF.Sqrt(dx * dx + dy * dy);
// The comparison is strictly less, so a connection exactly maxDistance away is not matched.
if (dist < maxDistance)
{
// On a tie the first one found is kept, so turnouts win over points and points win over crossings.
if (nearest == null || dist < nearest.Value.Distance)
{
nearest = (element, type, dist);
}
}
}
// Null when no open connection lies within range.
return nearest;
}
}
