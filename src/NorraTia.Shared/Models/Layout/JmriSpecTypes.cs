using NorraTia.Shared.Models;
namespace NorraTia.Shared.Models.Layout;
// ============================================================================
// LOGICAL ELEMENT MODELS
// ============================================================================
/// <summary>
/// JMRI sensor definition.
/// </summary>
public class JmriSensor
{
/// <summary>
/// Gets or sets the system name (e.g., "IS5").
/// </summary>
public string SystemName { get; set; } = "";
/// <summary>
/// Gets or sets the user name.
/// </summary>
public string? UserName { get; set; }
/// <summary>
/// Gets or sets the comment.
/// </summary>
public string? Comment { get; set; }
/// <summary>
/// Gets or sets whether the state is inverted.
/// </summary>
public bool Inverted { get; set; }
/// <summary>
/// Gets or sets the active debounce time in milliseconds.
/// </summary>
public int DebounceActive { get; set; }
/// <summary>
/// Gets or sets the inactive debounce time in milliseconds.
/// </summary>
public int DebounceInactive { get; set; }
/// <summary>
/// Gets or sets the X coordinate for track-sensor pairing.
/// </summary>
public float? X { get; set; }
/// <summary>
/// Gets or sets the Y coordinate for track-sensor pairing.
/// </summary>
public float? Y { get; set; }
}
/// <summary>
/// JMRI turnout definition.
/// </summary>
public class JmriTurnoutDef
{
/// <summary>
/// Gets or sets the system name.
/// </summary>
public string SystemName { get; set; } = "";
/// <summary>
/// Gets or sets the user name.
/// </summary>
public string? UserName { get; set; }
/// <summary>
/// Gets or sets the comment.
/// </summary>
public string? Comment { get; set; }
/// <summary>
/// Gets or sets the feedback mode.
/// </summary>
public string Feedback { get; set; } = "DIRECT";
/// <summary>
/// Gets or sets whether the state is inverted.
/// </summary>
public bool Inverted { get; set; }
/// <summary>
/// Gets or sets the X coordinate.
/// </summary>
public float? X { get; set; }
/// <summary>
/// Gets or sets the Y coordinate.
/// </summary>
public float? Y { get; set; }
/// <summary>
/// Gets or sets the inferred turnout type.
/// </summary>
public TurnoutType InferredType { get; set; }
}
/// <summary>
/// JMRI signal head definition.
/// </summary>
public class JmriSignalHead
{
/// <summary>
/// Gets or sets the system name.
/// </summary>
public string SystemName { get; set; } = "";
/// <summary>
/// Gets or sets the user name.
/// </summary>
public string? UserName { get; set; }
/// <summary>
/// Gets or sets the comment.
/// </summary>
public string? Comment { get; set; }
/// <summary>
/// Gets or sets the signal head class.
/// </summary>
public string SignalClass { get; set; } = "";
/// <summary>
/// Gets or sets the turnout driving the green aspect.
/// </summary>
public string? GreenTurnout { get; set; }
/// <summary>
/// Gets or sets the turnout driving the yellow aspect.
/// </summary>
public string? YellowTurnout { get; set; }
/// <summary>
/// Gets or sets the turnout driving the red aspect.
/// </summary>
public string? RedTurnout { get; set; }
}
/// <summary>
/// JMRI signal mast definition.
/// </summary>
public class JmriSignalMast
{
/// <summary>
/// Gets or sets the system name.
/// </summary>
public string SystemName { get; set; } = "";
/// <summary>
/// Gets or sets the user name.
/// </summary>
public string? UserName { get; set; }
/// <summary>
/// Gets or sets the signal mast class.
/// </summary>
public string SignalClass { get; set; } = "";
/// <summary>
/// Gets or sets the disabled aspects.
/// </summary>
public List<string> DisabledAspects { get; set; } = new();
}
/// <summary>
/// JMRI block definition.
/// </summary>
public class JmriBlock
{
/// <summary>
/// Gets or sets the system name.
/// </summary>
public string SystemName { get; set; } = "";
/// <summary>
/// Gets or sets the user name.
/// </summary>
public string? UserName { get; set; }
/// <summary>
/// Gets or sets the comment.
/// </summary>
public string? Comment { get; set; }
/// <summary>
/// Gets or sets the block length.
/// </summary>
public float Length { get; set; }
/// <summary>
/// Gets or sets the curvature value.
/// </summary>
public int Curve { get; set; }
/// <summary>
/// Gets or sets whether permissive working is allowed.
/// </summary>
public bool Permissive { get; set; }
/// <summary>
/// Gets or sets the occupancy sensor name.
/// </summary>
public string? OccupancySensor { get; set; }
/// <summary>
/// Gets or sets the block paths.
/// </summary>
public List<JmriBlockPath> Paths { get; set; } = new();
}
/// <summary>
/// A path from a JMRI block to a neighbouring block.
/// </summary>
public class JmriBlockPath
{
/// <summary>
/// Gets or sets the direction towards the connected block.
/// </summary>
public int ToDirection { get; set; }
/// <summary>
/// Gets or sets the direction from the connected block.
/// </summary>
public int FromDirection { get; set; }
/// <summary>
/// Gets or sets the connected block name.
/// </summary>
public string? ConnectedBlock { get; set; }
/// <summary>
/// Gets or sets the turnout settings for this path.
/// </summary>
public List<JmriPathBeanSetting> BeanSettings { get; set; } = new();
}
/// <summary>
/// A turnout setting required by a block path.
/// </summary>
public class JmriPathBeanSetting
{
/// <summary>
/// Gets or sets the required setting.
/// </summary>
public int Setting { get; set; }
/// <summary>
/// Gets or sets the turnout name.
/// </summary>
public string? TurnoutName { get; set; }
}
/// <summary>
/// JMRI route definition.
/// </summary>
public class JmriRoute
{
/// <summary>
/// Gets or sets the system name.
/// </summary>
public string SystemName { get; set; } = "";
/// <summary>
/// Gets or sets the user name.
/// </summary>
public string? UserName { get; set; }
/// <summary>
/// Gets or sets the control turnout name.
/// </summary>
public string? ControlTurnout { get; set; }
/// <summary>
/// Gets or sets the control turnout state.
/// </summary>
public string? ControlTurnoutState { get; set; }
/// <summary>
/// Gets or sets the turnout outputs.
/// </summary>
public List<JmriRouteOutput> TurnoutOutputs { get; set; } = new();
/// <summary>
/// Gets or sets the sensor outputs.
/// </summary>
public List<JmriRouteOutput> SensorOutputs { get; set; } = new();
/// <summary>
/// Gets or sets the trigger sensors.
/// </summary>
public List<JmriRouteSensor> TriggerSensors { get; set; } = new();
}
/// <summary>
/// An output set by a JMRI route.
/// </summary>
public class JmriRouteOutput
{
/// <summary>
/// Gets or sets the system name.
/// </summary>
public string SystemName { get; set; } = "";
/// <summary>
/// Gets or sets the target state.
/// </summary>
public string State { get; set; } = "";
}
/// <summary>
/// A sensor that triggers a JMRI route.
/// </summary>
public class JmriRouteSensor
{
/// <summary>
/// Gets or sets the system name.
/// </summary>
public string SystemName { get; set; } = "";
/// <summary>
/// Gets or sets the trigger mode.
/// </summary>
public string Mode { get; set; } = "";
}
/// <summary>
/// JMRI light definition.
/// </summary>
public class JmriLight
{
/// <summary>
/// Gets or sets the system name.
/// </summary>
public string SystemName { get; set; } = "";
/// <summary>
/// Gets or sets the user name.
/// </summary>
public string? UserName { get; set; }
/// <summary>
/// Gets or sets the minimum intensity.
/// </summary>
public float MinIntensity { get; set; }
/// <summary>
/// Gets or sets the maximum intensity.
/// </summary>
public float MaxIntensity { get; set; } = 1;
/// <summary>
/// Gets or sets the transition time.
/// </summary>
public float TransitionTime { get; set; }
}
// ============================================================================
// PANEL ICON MODELS
// ============================================================================
/// <summary>
/// Light icon on a panel.
/// </summary>
public class JmriLightIcon
{
/// <summary>
/// The light name defaults to an empty string rather than null.
/// </summary>
public string LightName { get; set; } = "";
public float X { get; set; }
public float Y { get; set; }
/// <summary>
/// Null when the icon has no tooltip, as in the other icon types.
/// </summary>
public string? Tooltip { get; set; }
}
/// <summary>
/// Sensor icon on a panel.
/// </summary>
public class JmriSensorIcon
{
public string SensorName { get; set; } = "";
public float X { get; set; }
public float Y { get; set; }
/// <summary>
/// The size defaults to 20 by 20 unless it is set.
/// </summary>
public float Width { get; set; } = 20;
public float Height { get; set; } = 20;
}
/// <summary>
/// Signal head icon on a panel.
/// </summary>
public class JmriSignalHeadIcon
{
public string SignalHead { get; set; } = "";
public float X { get; set; }
public float Y { get; set; }
/// <summary>
/// The rotation is a whole number, unlike the float position.
/// </summary>
public int Rotation { get; set; }
public string? Tooltip { get; set; }
}
/// <summary>
/// Signal mast icon on a panel.
/// </summary>
public class JmriSignalMastIcon
{
public string SignalMast { get; set; } = "";
public float X { get; set; }
public float Y { get; set; }
public int Rotation { get; set; }
public string? Tooltip { get; set; }
}
/// <summary>
/// Slip turnout icon on a panel.
/// </summary>
public class JmriSlipTurnoutIcon
{
/// <summary>
/// The first turnout name is always a string, empty by default. The second one is optional and
/// stays null unless set.
/// </summary>
public string Turnout { get; set; } = "";
public string? TurnoutB { get; set; }
/// <summary>
/// "SingleSlip" is the default slip type when none is set.
/// </summary>
public string SlipType { get; set; } = "SingleSlip";
public float X { get; set; }
public float Y { get; set; }
public string? Tooltip { get; set; }
}
/// <summary>
/// Indicator track icon on a panel.
/// </summary>
public class JmriIndicatorTrackIcon
{
/// <summary>
/// The block and the sensor are both optional, so either, both or neither may be set.
/// </summary>
public string? OccBlock { get; set; }
public string? OccSensor { get; set; }
public float X { get; set; }
public float Y { get; set; }
public string? Tooltip { get; set; }
}
/// <summary>
/// Indicator turnout icon on a panel.
/// </summary>
public class JmriIndicatorTurnoutIcon
{
/// <summary>
/// Here the turnout name is required and defaults to empty. Only the occupancy block and sensor may
/// be null.
/// </summary>
public string Turnout { get; set; } = "";
public string? OccBlock { get; set; }
public string? OccSensor { get; set; }
public float X { get; set; }
public float Y { get; set; }
public string? Tooltip { get; set; }
}
/// <summary>
/// Block contents icon on a panel.
/// </summary>
public class JmriBlockContentsIcon
{
/// <summary>
/// The block name defaults to empty rather than null.
/// </summary>
public string Block { get; set; } = "";
public float X { get; set; }
public float Y { get; set; }
public string? Tooltip { get; set; }
}
/// <summary>
/// Memory icon on a panel.
/// </summary>
public class JmriMemoryIcon
{
public string Memory { get; set; } = "";
public float X { get; set; }
public float Y { get; set; }
public string? Tooltip { get; set; }
}
/// <summary>
/// Reporter icon on a panel.
/// </summary>
public class JmriReporterIcon
{
public string Reporter { get; set; } = "";
public float X { get; set; }
public float Y { get; set; }
public string? Tooltip { get; set; }
}
/// <summary>
/// Linking label on a panel.
/// </summary>
public class JmriLinkingLabel
{
public string Text { get; set; } = "";
/// <summary>
/// The URL defaults to an empty string rather than null.
/// </summary>
public string Url { get; set; } = "";
public float X { get; set; }
public float Y { get; set; }
}
/// <summary>
/// Locomotive icon on a panel.
/// </summary>
public class JmriLocoIcon
{
public string Text { get; set; } = "";
public float X { get; set; }
public float Y { get; set; }
public string? Tooltip { get; set; }
}
/// <summary>
/// Analog clock icon on a panel.
/// </summary>
public class JmriAnalogClockIcon
{
public float X { get; set; }
public float Y { get; set; }
/// <summary>
/// The scale defaults to 1 when it is not set.
/// </summary>
public float Scale { get; set; } = 1;
}
/// <summary>
/// Generic icon for element types without a dedicated model.
/// </summary>
public class JmriGenericIcon
{
/// <summary>
/// The element type keeps the kind of element, so icons without a dedicated model can still be told
/// apart.
/// </summary>
public string ElementType { get; set; } = "";
public string Name { get; set; } = "";
public float X { get; set; }
public float Y { get; set; }
public string? Tooltip { get; set; }
}
/// <summary>
/// Text label on a panel.
/// </summary>
public class JmriTextLabel
{
public string Text { get; set; } = "";
public float X { get; set; }
public float Y { get; set; }
/// <summary>
/// Null when no colour was set.
/// </summary>
public string? Color { get; set; }
/// <summary>
/// Zero until a font size is set.
/// </summary>
public int FontSize { get; set; }
public bool IsBold { get; set; }
public bool IsItalic { get; set; }
}
