namespace NorraTia.Domain.Enums;

/// <summary>
/// Direction a simulated train is moving in.
/// </summary>
public enum TrainDirection
{
    Stopped = 0,
    Forward = 1,
    Reverse = 2
}
