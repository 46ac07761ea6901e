/*
 * Mutable classes that hold display data for a gaming HUD covering trains, track, yard, crews,
 * alerts and radio traffic. Every string property starts as an empty string or a fixed default
 * instead of null, so consumers can read it without null checks. GamingYardTrack is the only class
 * that nests others, holding a list of GamingCarInfo. The rest hold only scalar values.
 */
namespace NorraTia.Application.DTOs.Simulation;

public class GamingTrainSummary
{
    public string Symbol { get; set; } = "";
    public string LeadUnit { get; set; } = "";
    public string Location { get; set; } = "";
    public string ETA { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Defaults to "Normal" so a train that never had a priority assigned still shows one.
    /// </summary>
    public string Priority { get; set; } = "Normal";
    public string Direction { get; set; } = "";
    public string Type { get; set; } = "";
    public int Cars { get; set; }
    public int Tonnage { get; set; }
    public int Length { get; set; }
    public int Speed { get; set; }
    public bool IsSelected { get; set; }
    public bool HasOrders { get; set; }
}

public class GamingTrackBlock
{
    public string Name { get; set; } = "";
    public string Milepost { get; set; } = "";
    /// <summary>
    /// Status and both signal directions start as "Clear", so a newly created block reads as clear
    /// until a caller sets it otherwise.
    /// </summary>
    public string Status { get; set; } = "Clear";
    public string EastSignal { get; set; } = "Clear";
    public string WestSignal { get; set; } = "Clear";
    public string TrainSymbol { get; set; } = "";
    /// <summary>
    /// IsOccupied is set independently of TrainSymbol, and nothing here keeps the two consistent.
    /// </summary>
    public bool IsOccupied { get; set; }
    public bool HasSiding { get; set; }
    public bool SidingOccupied { get; set; }
    public int TrainPosition { get; set; }
}

public class GamingSignalInfo
{
    public string Aspect { get; set; } = "";
    public string Direction { get; set; } = "";
}

public class GamingYardTrack
{
    public string Number { get; set; } = "";
    public string Destination { get; set; } = "";
    /// <summary>
    /// CarCount is a separate value from Cars.Count, and nothing here keeps the two in step.
    /// </summary>
    public int CarCount { get; set; }
    public bool IsSelected { get; set; }
    /// <summary>
    /// The collection expression gives each instance its own empty list, so tracks never share car
    /// lists.
    /// </summary>
    public List<GamingCarInfo> Cars { get; set; } = [];
}

public class GamingCarInfo
{
    public string ReportingMark { get; set; } = "";
    public string ShortMark { get; set; } = "";
    public string Type { get; set; } = "";
    public string Destination { get; set; } = "";
    public bool IsTarget { get; set; }
}

public class GamingSwitchOrder
{
    public string Car { get; set; } = "";
    public string Action { get; set; } = "";
    public string ToTrack { get; set; } = "";
    public string Status { get; set; } = "";
}

public class GamingLocomotiveInfo
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string Model { get; set; } = "";
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
    public bool IsAssigned { get; set; }
}

public class GamingBadOrderCar
{
    public string ReportingMark { get; set; } = "";
    public string Issue { get; set; } = "";
}

public class GamingAlertItem
{
    public string Severity { get; set; } = "";
    public string Title { get; set; } = "";
    public string Details { get; set; } = "";
    /// <summary>
    /// If Time is never set, it holds default(DateTime), which is DateTime.MinValue.
    /// </summary>
    public DateTime Time { get; set; }
}

public class GamingTrainAuthority
{
    public string Type { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// As with train priority, an authority defaults to "Normal".
    /// </summary>
    public string Priority { get; set; } = "Normal";
    public string Restriction { get; set; } = "";
}

public class GamingRouteSegment
{
    public string Name { get; set; } = "";
    public string Milepost { get; set; } = "";
    public string Status { get; set; } = "";
    public int SpeedLimit { get; set; }
    public bool IsCurrent { get; set; }
    public string Note { get; set; } = "";
}

public class GamingWorkItem
{
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    public string Track { get; set; } = "";
    public string Priority { get; set; } = "";
}

public class GamingRadioEntry
{
    /// <summary>
    /// An entry whose Time is never set carries DateTime.MinValue.
    /// </summary>
    public DateTime Time { get; set; }
    public string Callsign { get; set; } = "";
    public string Message { get; set; } = "";
    public string Direction { get; set; } = "";
    public string Type { get; set; } = "";
}
