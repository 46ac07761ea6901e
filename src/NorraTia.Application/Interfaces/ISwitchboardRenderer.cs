using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Renders switchboard panels to SVG.
/// </summary>
public interface ISwitchboardRenderer
{
    /// <summary>
    /// Returns the SVG markup as a string.
    /// </summary>
    string RenderToSvg(SwitchboardPanelDto panel, SwitchboardRenderOptions options);
}
