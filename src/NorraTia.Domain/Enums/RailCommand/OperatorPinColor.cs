namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Colour of an operator pin on the layout map.
/// </summary>
public enum OperatorPinColor
{

}
