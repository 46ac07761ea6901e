namespace NorraTia.Domain.Enums.PanelPro;

/// <summary>
/// Type of a PanelPro panel.
/// </summary>
public enum PanelType
{

}
