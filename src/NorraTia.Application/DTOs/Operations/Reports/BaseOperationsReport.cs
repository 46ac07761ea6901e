/*
 * Defines results for reports that cover an operating period. An abstract base carries the title,
 * generation time, period bounds, and the layout and organization the report covers. Five reports
 * extend it with totals and per-item rows for commodities, car types, locomotives, routes,
 * industries, participants or trains. None of the classes compute anything: every total, average
 * and list is set from outside. So nothing here makes LoadedCars plus EmptyCars equal
 * TotalCarsMoved, or makes the totals match their detail lists.
 */
namespace NorraTia.Application.DTOs.Operations.Reports;

/// <summary>
/// Abstract, so only the concrete reports can be created; each one gets these header fields through
/// inheritance.
/// </summary>
public abstract class BaseOperationsReport
{
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// The name marks the value as UTC, but a plain DateTime does not enforce that, so the stored
    /// Kind depends on whoever sets it.
    /// </summary>
    public DateTime GeneratedAtUtc { get; set; }
    /// <summary>
    /// PeriodStart and PeriodEnd bound the reported period; nothing here checks that the start
    /// comes before the end.
    /// </summary>
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public string LayoutName { get; set; } = string.Empty;
    public Guid LayoutId { get; set; }
    public Guid OrganizationId { get; set; }
}

/// <summary>Car movement volume and patterns for a period.</summary>
public class CarMovementReport : BaseOperationsReport
{
    public int TotalCarsMoved { get; set; }
    public int LoadedCars { get; set; }
    public int EmptyCars { get; set; }
    /// <summary>
    /// A decimal number of hours, so fractions of an hour are kept; 90 minutes is stored as 1.5.
    /// </summary>
    public decimal AverageCycleTimeHours { get; set; }
    public List<CommodityMovement> MovementsByCommodity { get; set; } = [];
    public List<CarTypeMovement> MovementsByCarType { get; set; } = [];
}

public class CommodityMovement
{
    public string CommodityType { get; set; } = string.Empty;
    public decimal TonsShipped { get; set; }
    public int CarsLoaded { get; set; }
    public decimal AverageTransitHours { get; set; }
}

public class CarTypeMovement
{
    public string CarType { get; set; } = string.Empty;
    public int Count { get; set; }
    /// <summary>
    /// Loaded and Empty are counted per car type next to Count; the class does not make them add up
    /// to Count.
    /// </summary>
    public int Loaded { get; set; }
    public int Empty { get; set; }
}

/// <summary>Locomotive usage, utilization, and mileage.</summary>
public class LocomotiveUtilizationReport : BaseOperationsReport
{
    public int TotalLocomotives { get; set; }
    /// <summary>
    /// A stored figure, not an average worked out from LocomotiveDetails, so it must be set
    /// alongside that list.
    /// </summary>
    public decimal AverageUtilizationPercent { get; set; }
    public decimal TotalMileage { get; set; }
    public List<LocomotiveUtilizationEntry> LocomotiveDetails { get; set; } = [];
}

public class LocomotiveUtilizationEntry
{
    public Guid LocomotiveId { get; set; }
    public string RoadName { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    /// <summary>
    /// Each entry's percentage is supplied as is; no range check keeps it between 0 and 100.
    /// </summary>
    public decimal UtilizationPercent { get; set; }
    public decimal MilesRun { get; set; }
    public decimal HoursInService { get; set; }
    public int TrainsRun { get; set; }
}

/// <summary>Revenue ton-miles for freight movements.</summary>
public class RevenueTonMilesReport : BaseOperationsReport
{
    public decimal TotalRevenueTonMiles { get; set; }
    public decimal AverageRevenuePerCarMile { get; set; }
    public List<CommodityRevenue> ByCommodity { get; set; } = [];
    public List<RouteProfitability> RouteProfitability { get; set; } = [];
}

public class CommodityRevenue
{
    public string CommodityType { get; set; } = string.Empty;
    public decimal TonMiles { get; set; }
    public decimal Revenue { get; set; }
    public int CarsShipped { get; set; }
}

public class RouteProfitability
{
    public string OriginIndustry { get; set; } = string.Empty;
    public string DestinationIndustry { get; set; } = string.Empty;
    public decimal TonMiles { get; set; }
    public decimal Revenue { get; set; }
    public int CarsShipped { get; set; }
    /// <summary>
    /// AverageDistance is set independently; it is not derived from TonMiles and CarsShipped here.
    /// </summary>
    public decimal AverageDistance { get; set; }
}

/// <summary>Industry service: cars spotted and pulled.</summary>
public class IndustryServiceReport : BaseOperationsReport
{
    public int TotalIndustriesServed { get; set; }
    public int TotalCarsSpotted { get; set; }
    public int TotalCarsPulled { get; set; }
    public decimal AverageSpotTimeHours { get; set; }
    public List<IndustryServiceDetail> IndustryDetails { get; set; } = [];
}

public class IndustryServiceDetail
{
    public Guid IndustryId { get; set; }
    public string IndustryName { get; set; } = string.Empty;
    public string IndustryType { get; set; } = string.Empty;
    public int CarsSpotted { get; set; }
    public int CarsPulled { get; set; }
    public decimal AverageSpotTimeHours { get; set; }
    /// <summary>
    /// Holds commodity names as plain strings; the list does not prevent duplicates.
    /// </summary>
    public List<string> CommoditiesHandled { get; set; } = [];
}

/// <summary>Session summary including participation and activity.</summary>
public class SessionSummaryReport : BaseOperationsReport
{
    public int TotalSessions { get; set; }
    /// <summary>
    /// Stored as whole minutes, while AverageSessionDuration below is a TimeSpan, so the two are in
    /// different units. A total of 150 minutes over 2 sessions matches a TimeSpan of 1:15.
    /// </summary>
    public int TotalDurationMinutes { get; set; }
    public int TotalParticipants { get; set; }
    public int UniqueParticipants { get; set; }

    // Activity counts
    public int TrainsRun { get; set; }
    public int CarsHandled { get; set; }
    public int SwitchlistsCompleted { get; set; }
    public int TotalMoves { get; set; }
    public int TotalPoints { get; set; }

    // Metrics
    public TimeSpan AverageSessionDuration { get; set; }
    public List<ParticipantSummary> ParticipantSummaries { get; set; } = [];
    public List<TrainSummary> TrainSummaries { get; set; } = [];
}

public class ParticipantSummary
{
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int SessionsPlayed { get; set; }
    public int TotalScore { get; set; }
    public int TotalActions { get; set; }
    /// <summary>
    /// A decimal so fractional averages survive: a TotalScore of 25 over 2 sessions can hold 12.5.
    /// </summary>
    public decimal AverageScore { get; set; }
    public string PrimaryRole { get; set; } = string.Empty;
}

public class TrainSummary
{
    public string TrainSymbol { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a row can carry a TrainSymbol without a linked train record.
    /// </summary>
    public Guid? TrainId { get; set; }
    public int RunCount { get; set; }
    public int CarsHandled { get; set; }
    public decimal MilesRun { get; set; }
}
