/*
 * Accessory kinds; None is 0, so an unset AccessoryType reads as None.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Accessory types
/// </summary>
public enum AccessoryType
{
    None,
    Turnout,
    Signal,
    Uncoupler,
    Light,
    Sound,
    Crane,
    Turntable,
    Custom
}
