namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of engineering band (site or track-quality band).
/// </summary>
public enum EngineeringBandKind
{
    Site = 0,
    Tqi = 1
}
