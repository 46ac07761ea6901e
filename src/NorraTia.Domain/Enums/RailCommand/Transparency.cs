namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Visibility of a layer or element.
/// </summary>
public enum Transparency
{
    Visible = 0,
    Transparent = 1
}
