namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Per-(user, panel) persisted viewport — the last zoom and pan the operator
/// left a panel at. The switchboard restores it on load so returning to a
/// panel does not reset to 100% top-left. PanX/PanY are overlay-host scroll
/// offsets in SVG user units.
/// </summary>
public class UserPanelViewportDto
{
    public Guid PanelId { get; set; }
    /// <summary>
    /// 1 means 100%, matching the unrestored default of 100% top-left.
    /// </summary>
    public float Zoom { get; set; } = 1f;
    /// <summary>
    /// Pan offsets are in SVG user units, so they stay valid across zoom changes only if the host
    /// scales them with Zoom.
    /// </summary>
    public float PanX { get; set; }
    public float PanY { get; set; }
}
