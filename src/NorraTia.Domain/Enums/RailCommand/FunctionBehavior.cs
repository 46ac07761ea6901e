namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// How a unit function (F-key) behaves when pressed.
/// </summary>
public enum FunctionBehavior
{
    Toggle = 0,
    Momentary = 1,
    Cycle = 2,
    Sequence = 3,
    Automatic = 4
}
