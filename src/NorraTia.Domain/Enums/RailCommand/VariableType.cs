namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Type of a rule variable.
/// </summary>
public enum VariableType
{
    Number = 0,
    Text = 1,
    Time = 2,
    Object = 3
}
