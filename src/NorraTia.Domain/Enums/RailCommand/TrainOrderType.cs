namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of train order.
/// </summary>
public enum TrainOrderType
{

}
