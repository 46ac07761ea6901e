namespace NorraTia.Domain.Enums.PanelPro;

/// <summary>
/// Type of an item on a PanelPro panel.
/// </summary>
public enum PanelItemType
{
    Shape = 0
}
