namespace NorraTia.Application.DTOs.OperationsPro;

/// <summary>
/// A location of the OperationsPro location roster with its tracks.
/// </summary>
public class OperationsProLocation
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int? DirectionBitmask { get; set; }
    public string? Comment { get; set; }
    public Dictionary<string, string> RawAttributes { get; set; } = new();
    public List<string> AcceptedCarTypes { get; set; } = new();
    public List<OperationsProTrack> Tracks { get; set; } = new();
}

/// <summary>
/// A track of a location, with the schedule it references by id and name.
/// </summary>
public class OperationsProTrack
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TrackType { get; set; } = string.Empty;
    public int? Length { get; set; }
    public int? Moves { get; set; }
    public int? DirectionBitmask { get; set; }
    public string? ScheduleId { get; set; }
    public string? ScheduleName { get; set; }
    public int? ScheduleMode { get; set; }
    public Dictionary<string, string> RawAttributes { get; set; } = new();
    public List<string> AcceptedCarTypes { get; set; } = new();
    public List<string> AcceptedCarLoads { get; set; } = new();
}

/// <summary>
/// A schedule with its items; a track's reference creates it before the schedules are read.
/// </summary>
public class OperationsProSchedule
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Comment { get; set; }
    public Dictionary<string, string> RawAttributes { get; set; } = new();
    public List<OperationsProScheduleItem> Items { get; set; } = new();
}

/// <summary>
/// A train of the train roster; departure fields stay text as in the source.
/// </summary>
public class OperationsProTrain
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? DepartHour { get; set; }
    public string? DepartMinute { get; set; }
    public string? NumberEngines { get; set; }
    public string? EngineRoad { get; set; }
    public string? EngineModel { get; set; }
    public string? CabooseRoad { get; set; }
    public int? Requires { get; set; }
    public string? Comment { get; set; }
    public string? RouteId { get; set; }
    public string? RouteName { get; set; }
    public List<string> AcceptedCarTypes { get; set; } = new();
    public Dictionary<string, string> RawAttributes { get; set; } = new();
}

/// <summary>
/// A route of the route roster with its locations in order.
/// </summary>
public class OperationsProRoute
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Comment { get; set; }
    public Dictionary<string, string> RawAttributes { get; set; } = new();
    public List<OperationsProRouteLocation> Locations { get; set; } = new();
}
