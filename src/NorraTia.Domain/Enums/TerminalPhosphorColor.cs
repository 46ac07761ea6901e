namespace NorraTia.Domain.Enums;

/// <summary>
/// Phosphor colour of the retro terminal theme.
/// </summary>
public enum TerminalPhosphorColor
{
    Green = 0,
    Amber = 1,
    White = 2,
    GreenClassic = 3
}
