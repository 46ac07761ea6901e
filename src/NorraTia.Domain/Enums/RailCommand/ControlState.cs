namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// State of a panel control (lever, button or indicator).
/// </summary>
public enum ControlState
{
    Active = 0,
    On = 1,
    Inactive = 2,
    LocalControl = 3
}
