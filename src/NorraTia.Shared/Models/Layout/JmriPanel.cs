using NorraTia.Shared.Models;
namespace NorraTia.Shared.Models.Layout;
/// <summary>
/// JMRI panel/window information extracted from panel XML files.
/// </summary>
public class JmriPanel
{
/// <summary>
/// Gets or sets the panel name/title.
/// </summary>
public string Name { get; set; } = "";
/// <summary>
/// Gets or sets the panel width in pixels.
/// </summary>
public float Width { get; set; }
/// <summary>
/// Gets or sets the panel height in pixels.
/// </summary>
public float Height { get; set; }
/// <summary>
/// Gets or sets the panel X position (screen coordinates).
/// </summary>
public int X { get; set; }
/// <summary>
/// Gets or sets the panel Y position (screen coordinates).
/// </summary>
public int Y { get; set; }
/// <summary>
/// Gets or sets the panel format version.
/// </summary>
public JmriPanelFormat Format { get; set; }
}
/// <summary>
/// Summary information about a panel found in a source file.
/// </summary>
public class JmriPanelInfo
{
/// <summary>
/// Gets or sets the panel index in the source file.
/// </summary>
public int Index { get; set; }
/// <summary>
/// Gets or sets the panel name.
/// </summary>
public string Name { get; set; } = "";
/// <summary>
/// Gets or sets the format type (PanelPro, Helper, etc.).
/// </summary>
public string Format { get; set; } = "";
/// <summary>
/// Gets or sets the panel width.
/// </summary>
public float Width { get; set; }
/// <summary>
/// Gets or sets the panel height.
/// </summary>
public float Height { get; set; }
/// <summary>
/// Gets or sets the type hint (CLASSIC, MED, TCH, etc.).
/// </summary>
public string TypeHint { get; set; } = "";
/// <summary>
/// Gets or sets the number of turnout icons.
/// </summary>
public int TurnoutIconCount { get; set; }
/// <summary>
/// Gets or sets the number of track icons.
/// </summary>
public int TrackIconCount { get; set; }
/// <summary>
/// Gets or sets the number of sensor icons.
/// </summary>
public int SensorIconCount { get; set; }
/// <summary>
/// Gets or sets the number of label icons.
/// </summary>
public int LabelCount { get; set; }
/// <summary>
/// Gets or sets the total number of extractable elements.
/// </summary>
public int TotalElements { get; set; }
/// <summary>
/// Gets or sets whether this panel is recommended for use.
/// </summary>
public bool IsRecommended { get; set; }
}
