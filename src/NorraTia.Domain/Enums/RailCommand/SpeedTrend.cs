namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Trend of a train speed.
/// </summary>
public enum SpeedTrend
{
    Falling = 0
}
