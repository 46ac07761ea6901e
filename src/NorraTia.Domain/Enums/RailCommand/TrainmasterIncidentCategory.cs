namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Category of a trainmaster incident.
/// </summary>
public enum TrainmasterIncidentCategory
{
    DefectDetection = 0,
    ResourceGap = 1,
    External = 2,
    WeatherImpact = 3,
    Other = 4
}
