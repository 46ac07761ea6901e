/*
 * Collects the result of an import into one object. It holds a success flag and error text,
 * settings, and lists of locations, cars, engines, trains, routes and schedules. It also has flags
 * for which source files were present, and a list of warnings. Every collection and nested object
 * starts empty rather than null, so a failed result can carry only Success and ErrorMessage.
 */
namespace NorraTia.Application.DTOs.OperationsPro;

public class OperationsProDataSet
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    public OperationsProSettings Settings { get; set; } = new();

    public List<OperationsProLocation> Locations { get; set; } = new();
    public List<OperationsProCar> Cars { get; set; } = new();
    public List<OperationsProEngine> Engines { get; set; } = new();
    public List<OperationsProTrain> Trains { get; set; } = new();
    public List<OperationsProRoute> Routes { get; set; } = new();
    public List<OperationsProSchedule> Schedules { get; set; } = new();

    public OperationsProFilePresence FilesPresent { get; set; } = new();

    /// <summary>Warnings encountered during import.</summary>
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Each flag defaults to false, so a file counts as present only when something sets its flag.
/// </summary>
public class OperationsProFilePresence
{
    public bool Operations { get; set; }
    public bool LocationRoster { get; set; }
    public bool CarRoster { get; set; }
    public bool EngineRoster { get; set; }
    public bool TrainRoster { get; set; }
    public bool RouteRoster { get; set; }
}
