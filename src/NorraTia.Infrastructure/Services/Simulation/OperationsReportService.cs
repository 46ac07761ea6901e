/*
 * Builds five operations reports for one organization's layout over an inclusive date range, and
 * renders any of them to a PDF. Each Generate method looks up the layout name, then loads
 * sessions, switch lists, moves, trains or waybills with no-tracking queries filtered by
 * organization, layout and DeletedAt. The period is applied to sessions, moves, switch lists or
 * waybills, and the results are aggregated in memory with LINQ into a report DTO.
 * ExportReportToPdfAsync draws a shared header, picks a section drawer by the report's concrete
 * type, and stamps footers on every page last. The drawers pass a y cursor through the table
 * helpers, each helper returning it advanced, and add pages when it nears the bottom.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations.Reports;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.Domain.Enums.RailCommand;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Service for generating operations reports including PDF export.
/// </summary>
public class OperationsReportService : IOperationsReportService
{
    /// <summary>
    /// RGB colors shared by the drawing helpers: HeaderBlue fills the header bar and colors section
    /// titles, LightGray fills table header bands, and DarkText colors the report title.
    /// </summary>
    private static readonly PdfColor HeaderBlue = new(0, 51, 102);
    private static readonly PdfColor LightGray = new(240, 240, 240);
    private static readonly PdfColor DarkText = new(33, 33, 33);
    private static readonly PdfColor AccentGreen = new(34, 139, 34);

    /// <summary>
    /// Revenue is a flat rate per ton-mile, with no per-commodity or per-route rate.
    /// </summary>
    private static readonly decimal RevenuePerTonMile = 0.04m;
    /// <summary>
    /// A fixed distance used for every waybill, because no track distances are read.
    /// </summary>
    private static readonly decimal DefaultRouteDistanceMiles = 5.0m;

    /// <summary>
    /// Every report method queries this context with AsNoTracking, so loaded entities are read-only
    /// snapshots and nothing is saved back.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<OperationsReportService> _logger;

    public OperationsReportService(
        IApplicationDbContext context,
        ILogger<OperationsReportService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Sessions are chosen by start time within the inclusive period. Switch lists are then chosen
    /// by membership in those sessions rather than by their own dates, and duration, participant
    /// and train figures are all aggregated in memory from these two lists.
    /// </summary>
    public async Task<SessionSummaryReport> GenerateSessionSummaryAsync(
        Guid organizationId,
        Guid layoutId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Generating session summary for layout {LayoutId}, period {Start} to {End}",
            layoutId, periodStart, periodEnd);

        // A missing, deleted or foreign layout does not stop the report. It only makes LayoutName
        // fall back to "Unknown Layout", while the other queries still run with the given ids.
        var layout = await _context.Layouts
            .AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == layoutId
                && l.OrganizationId == organizationId
                && l.DeletedAt == null, ct);

        var sessions = await _context.OperatingSessions
            .AsNoTracking()
            .Include(s => s.Participants)
            .Where(s => s.OrganizationId == organizationId
                && s.LayoutId == layoutId
                && s.DeletedAt == null
                && s.StartedAtUtc >= periodStart
                && s.StartedAtUtc <= periodEnd)
            .ToListAsync(ct);

        // This list is sent into the next query as an IN filter. With no sessions in the period it
        // is empty, no switch lists are loaded, and every switch-list figure comes out as zero.
        var sessionIds = sessions.Select(s => s.Id).ToList();

        var switchLists = await _context.SwitchLists
            .AsNoTracking()
            .Include(s => s.Moves)
            .Where(s => s.OrganizationId == organizationId
                && s.LayoutId == layoutId
                && s.DeletedAt == null
                && sessionIds.Contains(s.OpsSessionId))
            .ToListAsync(ct);

        // TotalParticipants counts participant rows, so one user in three sessions counts three
        // times. UniqueParticipants counts distinct UserId values, which gives one for that user.
        var participants = sessions.SelectMany(s => s.Participants).ToList();
        var uniqueParticipants = participants.Select(p => p.UserId).Distinct().ToList();

        // Each session contributes whole minutes, truncated before summing, and a session with no
        // CompletedAtUtc is measured up to the current time. For example, a session from 10:00 to
        // 11:30:45 adds 90 minutes.
        var totalDuration = sessions
            .Where(s => s.StartedAtUtc.HasValue)
            .Sum(s => (int)(s.CompletedAtUtc ?? DateTime.UtcNow).Subtract(s.StartedAtUtc!.Value).TotalMinutes);

        // AverageSessionDuration divides the summed minutes by the session count, so sessions of
        // 90 and 60 minutes give 75 minutes. With no sessions it is zero rather than a division by
        // zero. TrainsRun counts distinct train symbols, not switch lists.
        var report = new SessionSummaryReport
        {
            Title = "Session Summary Report",
            GeneratedAtUtc = DateTime.UtcNow,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            LayoutId = layoutId,
            LayoutName = layout?.Name ?? "Unknown Layout",
            OrganizationId = organizationId,
            TotalSessions = sessions.Count,
            TotalDurationMinutes = totalDuration,
            TotalParticipants = participants.Count,
            UniqueParticipants = uniqueParticipants.Count,
            TrainsRun = switchLists.Select(s => s.TrainSymbol).Distinct().Count(),
            CarsHandled = switchLists.Sum(s => s.TotalCars),
            SwitchlistsCompleted = switchLists.Count(s => s.Status == Domain.Enums.RailCommand.SwitchListStatus.Completed),
            TotalMoves = switchLists.Sum(s => s.MovesCompleted),
            TotalPoints = switchLists.Sum(s => s.PointsEarned),
            AverageSessionDuration = sessions.Count > 0
                ? TimeSpan.FromMinutes(totalDuration / (double)sessions.Count)
                : TimeSpan.Zero,
        };

        // Build participant summaries
        foreach (var group in participants.GroupBy(p => p.UserId))
        {
            // The role this user held in the most session rows. When counts tie, the role whose
            // group appears first wins.
            var primaryRole = group.GroupBy(p => p.Role).OrderByDescending(g => g.Count()).First().Key;
            // DisplayName holds the user id key itself. AverageScore divides the summed score by
            // the user's participant rows, so scores of 30 and 50 give 40, and SessionsPlayed
            // counts distinct session ids.
            report.ParticipantSummaries.Add(new ParticipantSummary
            {
                UserId = group.Key,
                DisplayName = group.Key,
                SessionsPlayed = group.Select(p => p.OperatingSessionId).Distinct().Count(),
                TotalScore = group.Sum(p => p.Score),
                TotalActions = group.Sum(p => p.ActionsCompleted),
                AverageScore = group.Any() ? (decimal)group.Sum(p => p.Score) / group.Count() : 0m,
                PrimaryRole = primaryRole.ToString(),
            });
        }

        // Build train summaries
        foreach (var group in switchLists.GroupBy(s => s.TrainSymbol))
        {
            // Each switch list with this symbol counts as one run, and estimated miles are five
            // per run, so three runs give 15.0 miles.
            report.TrainSummaries.Add(new TrainSummary
            {
                TrainSymbol = group.Key,
                RunCount = group.Count(),
                CarsHandled = group.Sum(s => s.TotalCars),
                MilesRun = group.Count() * 5.0m,
            });
        }

        return report;
    }

    /// <summary>
    /// Unlike the session summary, the period here filters completed moves by their own completion
    /// time. A switch list can therefore contribute moves from inside the period even if it started
    /// before it.
    /// </summary>
    public async Task<CarMovementReport> GenerateCarMovementReportAsync(
        Guid organizationId,
        Guid layoutId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Generating car movement report for layout {LayoutId}, period {Start} to {End}",
            layoutId, periodStart, periodEnd);

        var layout = await _context.Layouts
            .AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == layoutId
                && l.OrganizationId == organizationId
                && l.DeletedAt == null, ct);

        // These are all switch lists for the layout, with no date filter. The period is applied to
        // the moves' own CompletedAt in the next query.
        var carMoveSwitchListIds = await _context.SwitchLists
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                && s.LayoutId == layoutId
                && s.DeletedAt == null)
            .Select(s => s.Id)
            .ToListAsync(ct);

        // Only moves in Completed status count, and each move counts as one car. A car moved twice
        // in the period adds two to TotalCarsMoved and two to the loaded or empty total.
        var moves = await _context.SwitchMoves
            .AsNoTracking()
            .Where(m => carMoveSwitchListIds.Contains(m.SwitchListId)
                && m.Status == SwitchMoveStatus.Completed
                && m.CompletedAt >= periodStart
                && m.CompletedAt <= periodEnd)
            .ToListAsync(ct);

        var report = new CarMovementReport
        {
            Title = "Car Movement Report",
            GeneratedAtUtc = DateTime.UtcNow,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            LayoutId = layoutId,
            LayoutName = layout?.Name ?? "Unknown Layout",
            OrganizationId = organizationId,
            TotalCarsMoved = moves.Count,
            LoadedCars = moves.Count(m => m.IsLoaded),
            EmptyCars = moves.Count(m => !m.IsLoaded),
        };

        // Average cycle time
        var moveSwitchListIds = moves.Select(m => m.SwitchListId).Distinct().ToList();
        // Only switch lists that have both departure and completion times are kept, so the
        // averages below never dereference a null.
        var completedSwitchLists = await _context.SwitchLists
            .AsNoTracking()
            .Where(s => moveSwitchListIds.Contains(s.Id)
                && s.ActualDeparture != null
                && s.CompletedAt != null)
            .ToListAsync(ct);

        // With no completed switch lists, AverageCycleTimeHours keeps its default value.
        if (completedSwitchLists.Count > 0)
        {
            // Each switch list counts once, however many moves it holds, so lists of 2 and 4 hours
            // give 3.0 hours, cast from double to decimal.
            report.AverageCycleTimeHours = (decimal)completedSwitchLists.Average(s =>
                (s.CompletedAt!.Value - s.ActualDeparture!.Value).TotalHours);
        }

        // Group by car type
        report.MovementsByCarType = moves
            .GroupBy(m => m.CarType ?? "Unknown")
            .Select(g => new CarTypeMovement
            {
                CarType = g.Key,
                Count = g.Count(),
                Loaded = g.Count(m => m.IsLoaded),
                Empty = g.Count(m => !m.IsLoaded),
            })
            .OrderByDescending(c => c.Count)
            .ToList();

        // Group by commodity
        var carCardIds = moves.Where(m => m.CarCardId.HasValue).Select(m => m.CarCardId!.Value).Distinct().ToList();
        // One query loads capacities for all cards the moves reference, keyed by card id, so the
        // commodity grouping below can look each one up without another round trip.
        var carCardCapacities = await _context.CarCards
            .AsNoTracking()
            .Where(c => carCardIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.CapacityLbs, ct);

        // Only loaded moves with a non-empty cargo name are grouped, by exact cargo text, and the
        // groups are ordered by tons shipped, largest first.
        var movesByCommodity = moves
            .Where(m => m.IsLoaded && !string.IsNullOrEmpty(m.Cargo))
            .GroupBy(m => m.Cargo!)
            .Select(g =>
            {
                // Tons come from car capacity in pounds divided by 2000. A car without a card,
                // without a matching card row, or with a null capacity counts as 100,000 lb, so 50
                // tons. For example, two such cars give 200,000 / 2000 = 100 tons.
                var totalTons = g.Sum(m =>
                    m.CarCardId.HasValue && carCardCapacities.TryGetValue(m.CarCardId.Value, out var cap)
                        ? cap ?? 100000
                        : 100000m) / 2000m;

                // AverageTransitHours is not computed per commodity. Every row gets the same
                // average over all completed switch lists, which equals AverageCycleTimeHours, or
                // 0 when there are none.
                return new CommodityMovement
                {
                    CommodityType = g.Key,
                    CarsLoaded = g.Count(),
                    TonsShipped = totalTons,
                    AverageTransitHours = completedSwitchLists.Count > 0
                        ? (decimal)completedSwitchLists.Average(s => (s.CompletedAt!.Value - s.ActualDeparture!.Value).TotalHours)
                        : 0,
                };
            })
            .OrderByDescending(c => c.TonsShipped)
            .ToList();
        report.MovementsByCommodity = movesByCommodity;

        return report;
    }

    /// <summary>
    /// Counts completed moves per industry within the period, classifies each move by its type, and
    /// fills in names, types and dwell times from the layout's industry rows.
    /// </summary>
    public async Task<IndustryServiceReport> GenerateIndustryServiceReportAsync(
        Guid organizationId,
        Guid layoutId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Generating industry service report for layout {LayoutId}, period {Start} to {End}",
            layoutId, periodStart, periodEnd);

        var layout = await _context.Layouts
            .AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == layoutId
                && l.OrganizationId == organizationId
                && l.DeletedAt == null, ct);

        // Industries are loaded once and matched to the move groups in memory by id.
        var industries = await _context.LayoutIndustries
            .AsNoTracking()
            .Where(i => i.LayoutId == layoutId
                && i.OrganizationId == organizationId
                && i.DeletedAt == null)
            .ToListAsync(ct);

        var switchListIds = await _context.SwitchLists
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                && s.LayoutId == layoutId
                && s.DeletedAt == null)
            .Select(s => s.Id)
            .ToListAsync(ct);

        // Moves without an industry are excluded here, which allows IndustryId!.Value in the
        // grouping below.
        var moves = await _context.SwitchMoves
            .AsNoTracking()
            .Where(m => switchListIds.Contains(m.SwitchListId)
                && m.IndustryId != null
                && m.Status == SwitchMoveStatus.Completed
                && m.CompletedAt >= periodStart
                && m.CompletedAt <= periodEnd)
            .ToListAsync(ct);

        // The key is the non-null industry id, so each detail row stands for one industry with at
        // least one completed move in the period. Industries with no moves do not appear.
        var industryGroups = moves.GroupBy(m => m.IndustryId!.Value);

        var details = new List<IndustryServiceDetail>();
        foreach (var group in industryGroups)
        {
            // When no loaded industry has this id, the row still appears with "Unknown" as name
            // and type and a 24-hour spot time.
            var industry = industries.FirstOrDefault(i => i.Id == group.Key);
            // Spot and switch moves count as spotted. Pickup, clear-protection and final moves
            // count as pulled. Any other move type counts as neither, though the industry still
            // appears in the list.
            var spottingMoves = group.Where(m => m.MoveType == SwitchMoveType.SpotAtIndustry || m.MoveType == SwitchMoveType.Switch).ToList();
            var pullingMoves = group.Where(m => m.MoveType == SwitchMoveType.Pickup || m.MoveType == SwitchMoveType.ClearProtection || m.MoveType == SwitchMoveType.Final).ToList();

            // Distinct non-empty cargo names handled at this industry. The PDF shows at most the
            // first three.
            var commodities = group
                .Where(m => !string.IsNullOrEmpty(m.Cargo))
                .Select(m => m.Cargo!)
                .Distinct()
                .ToList();

            // AverageSpotTimeHours is the industry's configured TypicalDwellTimeHours, not a value
            // measured from the moves.
            details.Add(new IndustryServiceDetail
            {
                IndustryId = group.Key,
                IndustryName = industry?.Name ?? "Unknown",
                IndustryType = industry?.IndustryType ?? "Unknown",
                CarsSpotted = spottingMoves.Count,
                CarsPulled = pullingMoves.Count,
                AverageSpotTimeHours = industry?.TypicalDwellTimeHours ?? 24,
                CommoditiesHandled = commodities,
            });
        }

        // AverageSpotTimeHours weights each industry once, so dwell times of 24 and 12 give 18.
        // Industries are listed by spotted plus pulled cars, busiest first.
        return new IndustryServiceReport
        {
            Title = "Industry Service Report",
            GeneratedAtUtc = DateTime.UtcNow,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            LayoutId = layoutId,
            LayoutName = layout?.Name ?? "Unknown Layout",
            OrganizationId = organizationId,
            TotalIndustriesServed = details.Count,
            TotalCarsSpotted = details.Sum(d => d.CarsSpotted),
            TotalCarsPulled = details.Sum(d => d.CarsPulled),
            AverageSpotTimeHours = details.Count > 0 ? details.Average(d => d.AverageSpotTimeHours) : 0m,
            IndustryDetails = details.OrderByDescending(d => d.CarsSpotted + d.CarsPulled).ToList(),
        };
    }

    /// <summary>
    /// Credits each locomotive in a train's consist with the run hours of that train's switch lists
    /// that departed in the period, and expresses those hours as a share of the whole period.
    /// </summary>
    public async Task<LocomotiveUtilizationReport> GenerateLocomotiveUtilizationReportAsync(
        Guid organizationId,
        Guid layoutId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Generating locomotive utilization report for layout {LayoutId}, period {Start} to {End}",
            layoutId, periodStart, periodEnd);

        var layout = await _context.Layouts
            .AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == layoutId
                && l.OrganizationId == organizationId
                && l.DeletedAt == null, ct);

        // Consist entries and their rolling stock are loaded eagerly because the locomotive flags
        // and road names are read from them below.
        var trains = await _context.Trains
            .AsNoTracking()
            .Include(t => t.Consist)!.ThenInclude(c => c.RollingStock)
            .Where(t => t.OrganizationId == organizationId
                && t.LayoutId == layoutId
                && t.DeletedAt == null)
            .ToListAsync(ct);

        // Switch lists are chosen by actual departure time, so lists that never departed are left
        // out.
        var switchLists = await _context.SwitchLists
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                && s.LayoutId == layoutId
                && s.DeletedAt == null
                && s.ActualDeparture >= periodStart
                && s.ActualDeparture <= periodEnd)
            .ToListAsync(ct);

        // The period length includes every hour, not only session time, so utilization percentages
        // stay small for long periods.
        var totalPeriodHours = (decimal)(periodEnd - periodStart).TotalHours;

        var locomotiveEntries = new List<LocomotiveUtilizationEntry>();
        foreach (var train in trains)
        {
            // A train whose consist has no locomotive entries adds no rows. A locomotive present
            // in two trains' consists gets one row per train.
            var locos = train.Consist.Where(c => c.IsLocomotive).ToList();
            // Runs are matched by comparing the switch-list train symbol to the train name,
            // ignoring case. Every locomotive in the consist is credited with the whole train's
            // hours and runs.
            var trainRuns = switchLists.Where(s => s.TrainSymbol.Equals(train.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            // A run that lacks either timestamp still counts toward TrainsRun and miles but adds
            // no hours.
            var totalRunHours = trainRuns
                .Where(s => s.ActualDeparture.HasValue && s.CompletedAt.HasValue)
                .Sum(s => (decimal)(s.CompletedAt!.Value - s.ActualDeparture!.Value).TotalHours);

            foreach (var loco in locos)
            {
                var ro = loco.RollingStock;
                // Utilization is run hours over period hours times 100, rounded to one decimal, so
                // 12 hours in a 240-hour period gives 5.0%. When rolling stock is not present, the
                // road name falls back to the train name and the number to an empty string.
                locomotiveEntries.Add(new LocomotiveUtilizationEntry
                {
                    LocomotiveId = loco.RollingStockId,
                    RoadName = ro?.RoadName ?? train.Name,
                    RoadNumber = ro?.RoadNumber ?? "",
                    UtilizationPercent = totalPeriodHours > 0 ? Math.Round(totalRunHours / totalPeriodHours * 100, 1) : 0m,
                    MilesRun = trainRuns.Count * 5.0m,
                    HoursInService = Math.Round(totalRunHours, 1),
                    TrainsRun = trainRuns.Count,
                });
            }
        }

        // The average is taken over the already rounded per-locomotive percentages, and
        // locomotives are listed by utilization, highest first.
        return new LocomotiveUtilizationReport
        {
            Title = "Locomotive Utilization Report",
            GeneratedAtUtc = DateTime.UtcNow,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            LayoutId = layoutId,
            LayoutName = layout?.Name ?? "Unknown Layout",
            OrganizationId = organizationId,
            TotalLocomotives = locomotiveEntries.Count,
            AverageUtilizationPercent = locomotiveEntries.Count > 0
                ? Math.Round(locomotiveEntries.Average(l => l.UtilizationPercent), 1)
                : 0m,
            TotalMileage = locomotiveEntries.Sum(l => l.MilesRun),
            LocomotiveDetails = locomotiveEntries.OrderByDescending(l => l.UtilizationPercent).ToList(),
        };
    }

    /// <summary>
    /// Groups the waybills completed in the period by commodity, and again by origin and
    /// destination names, pricing each with the fixed distance and rate fields.
    /// </summary>
    public async Task<RevenueTonMilesReport> GenerateRevenueTonMilesReportAsync(
        Guid organizationId,
        Guid layoutId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Generating revenue ton-miles report for layout {LayoutId}, period {Start} to {End}",
            layoutId, periodStart, periodEnd);

        var layout = await _context.Layouts
            .AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == layoutId
                && l.OrganizationId == organizationId
                && l.DeletedAt == null, ct);

        // Origin and destination industries are included because the route grouping reads their
        // names.
        var waybills = await _context.Waybills
            .AsNoTracking()
            .Include(w => w.OriginIndustry)
            .Include(w => w.DestinationIndustry)
            .Where(w => w.OrganizationId == organizationId
                && w.LayoutId == layoutId
                && w.DeletedAt == null
                && w.CompletedAt >= periodStart
                && w.CompletedAt <= periodEnd)
            .ToListAsync(ct);

        var commodityRevenue = waybills
            .GroupBy(w => w.Commodity)
            .Select(g =>
            {
                // Each waybill counts as its weight times the fixed route distance, and a missing
                // weight counts as 50 tons. For example, 50 tons × 5 miles = 250 ton-miles, which
                // earns 250 × 0.04 = 10.00 in revenue.
                var tonMiles = g.Sum(w => (w.WeightTons ?? 50m) * DefaultRouteDistanceMiles);
                return new CommodityRevenue
                {
                    CommodityType = g.Key,
                    TonMiles = tonMiles,
                    Revenue = tonMiles * RevenuePerTonMile,
                    CarsShipped = g.Count(),
                };
            })
            .OrderByDescending(c => c.TonMiles)
            .ToList();

        // Routes are keyed by industry names, not ids, so two industries sharing a name merge into
        // one route, and waybills missing either industry fall under "Unknown". The anonymous key
        // compares by value.
        var routeProfit = waybills
            .GroupBy(w => new
            {
                Origin = w.OriginIndustry?.Name ?? "Unknown",
                Dest = w.DestinationIndustry?.Name ?? "Unknown",
            })
            .Select(g =>
            {
                var tonMiles = g.Sum(w => (w.WeightTons ?? 50m) * DefaultRouteDistanceMiles);
                // AverageDistance is the fixed route distance, so every route shows 5.
                return new RouteProfitability
                {
                    OriginIndustry = g.Key.Origin,
                    DestinationIndustry = g.Key.Dest,
                    TonMiles = tonMiles,
                    Revenue = tonMiles * RevenuePerTonMile,
                    CarsShipped = g.Count(),
                    AverageDistance = DefaultRouteDistanceMiles,
                };
            })
            .OrderByDescending(r => r.TonMiles)
            .ToList();

        // Each waybill falls in exactly one commodity group, so this sum equals the ton-miles of
        // all waybills in the period.
        var totalTonMiles = commodityRevenue.Sum(c => c.TonMiles);

        // Average revenue per car-mile is total revenue divided by the waybill count and then by
        // the route distance. Two waybills of 50 and 30 tons give 400 ton-miles, 16 in revenue, 8
        // per car and 1.6 per car-mile, rounded to four decimals.
        return new RevenueTonMilesReport
        {
            Title = "Revenue Ton-Miles Report",
            GeneratedAtUtc = DateTime.UtcNow,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            LayoutId = layoutId,
            LayoutName = layout?.Name ?? "Unknown Layout",
            OrganizationId = organizationId,
            TotalRevenueTonMiles = totalTonMiles,
            AverageRevenuePerCarMile = waybills.Count > 0
                ? Math.Round(totalTonMiles * RevenuePerTonMile / waybills.Count / DefaultRouteDistanceMiles, 4)
                : 0m,
            ByCommodity = commodityRevenue,
            RouteProfitability = routeProfit,
        };
    }

    /// <summary>
    /// Builds the PDF in memory and returns its bytes. The generic constraint accepts any report
    /// type, and the concrete type decides which section is drawn.
    /// </summary>
    public Task<byte[]> ExportReportToPdfAsync<T>(T report, CancellationToken ct = default) where T : BaseOperationsReport
    {
        _logger.LogInformation("Exporting {ReportType} to PDF", report.GetType().Name);

        // The document is disposed after Save, so the bytes must be copied out with ToArray before
        // the method returns.
        using var document = new PdfDocument();
        // Letter is 612 by 792 points. With 36-point margins on each side, the client area used
        // for drawing is 540 by 720, and all coordinates below are relative to it.
        document.PageSettings.Size = PdfPageSize.Letter;
        document.PageSettings.Margins.All = 36;

        var page = document.Pages.Add();
        var graphics = page.Graphics;
        var pageSize = page.GetClientSize();
        float pageWidth = pageSize.Width;
        float pageHeight = pageSize.Height;

        // The page header returns the y position where the body starts, and each section draw
        // advances y downward from it.
        var y = DrawReportHeader(graphics, report, pageWidth);

        // A report type that has no matching case gets only the header and footer.
        switch (report)
        {
            // Each drawer receives the document so it can add pages, and returns the y where it
            // stopped on its last page.
            case SessionSummaryReport session:
                y = DrawSessionSummary(document, graphics, session, y, pageWidth, pageHeight);
                break;
            case CarMovementReport movement:
                y = DrawCarMovement(document, graphics, movement, y, pageWidth, pageHeight);
                break;
            case IndustryServiceReport industry:
                y = DrawIndustryService(document, graphics, industry, y, pageWidth, pageHeight);
                break;
            case LocomotiveUtilizationReport locomotive:
                y = DrawLocomotiveUtilization(document, graphics, locomotive, y, pageWidth, pageHeight);
                break;
            case RevenueTonMilesReport revenue:
                y = DrawRevenueTonMiles(document, graphics, revenue, y, pageWidth, pageHeight);
                break;
        }

        // Footers run after all drawing so that every added page exists, and the page total is
        // correct on each page.
        DrawPageFooter(document);

        using var stream = new MemoryStream();
        document.Save(stream);
        // All of this work is synchronous, and the Task is already completed when it is returned.
        // The token is never checked.
        return Task.FromResult(stream.ToArray());
    }

    // ================================================================
    // PDF Drawing Helpers
    // ================================================================

    private float DrawReportHeader(PdfGraphics graphics, BaseOperationsReport report, float pageWidth)
    {
        // Fonts and brushes are created on each call. The blue bar covers y 0 to 50 and text
        // starts at 60, so after the title, three info lines and the divider the returned y is 60
        // + 24 + 16 + 16 + 20 + 12 = 148.
        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 18, PdfFontStyle.Bold);
        var subTitleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 11);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);

        // Header bar
        graphics.DrawRectangle(new PdfSolidBrush(HeaderBlue), 0, 0, pageWidth, 50);
        graphics.DrawString("NorraTia", titleFont, PdfBrushes.White, new PointF(12, 14));

        var y = 60f;

        // Report title
        var largeTitleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 16, PdfFontStyle.Bold);
        graphics.DrawString(report.Title, largeTitleFont, new PdfSolidBrush(DarkText), new PointF(0, y));
        y += 24;

        graphics.DrawString($"Layout: {report.LayoutName}", subTitleFont, PdfBrushes.Black, new PointF(0, y));
        y += 16;

        // Dates use a month-abbreviation format in the current culture, and only the date parts of
        // the period are shown.
        graphics.DrawString($"Period: {report.PeriodStart:MMM dd, yyyy} — {report.PeriodEnd:MMM dd, yyyy}",
            subTitleFont, PdfBrushes.Black, new PointF(0, y));
        y += 16;

        graphics.DrawString($"Generated: {report.GeneratedAtUtc:MMM dd, yyyy HH:mm} UTC",
            smallFont, PdfBrushes.Gray, new PointF(0, y));
        y += 20;

        // Divider line
        graphics.DrawLine(new PdfPen(PdfBrushes.Black, 1), 0, y, pageWidth, y);
        y += 12;

        return y;
    }

    /// <summary>
    /// Draws an overview grid, then a leaderboard and a train table when they have rows. New pages
    /// are added to doc, and graphics is rebound to the new page so later rows land there.
    /// </summary>
    private float DrawSessionSummary(PdfDocument doc, PdfGraphics graphics,
        SessionSummaryReport report, float y, float pageWidth, float pageHeight)
    {
        var sectionFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);

        // Overview section
        graphics.DrawString("Overview", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
        y += 18;

        // Each pair is one row, with the left text at x 0 and the right text at half the page
        // width. An empty right string is skipped, as in the last row.
        var overviewItems = new (string Left, string Right)[]
        {
            ($"Total Sessions: {report.TotalSessions}", $"Avg Duration: {report.AverageSessionDuration:hh\\:mm}"),
            ($"Total Participants: {report.TotalParticipants}", $"Unique Participants: {report.UniqueParticipants}"),
            ($"Trains Run: {report.TrainsRun}", $"Cars Handled: {report.CarsHandled}"),
            ($"Switchlists Completed: {report.SwitchlistsCompleted}", $"Total Moves: {report.TotalMoves}"),
            ($"Total Points: {report.TotalPoints:N0}", ""),
        };

        foreach (var (left, right) in overviewItems)
        {
            graphics.DrawString(left, bodyFont, PdfBrushes.Black, new PointF(0, y));
            if (!string.IsNullOrEmpty(right))
            {
                graphics.DrawString(right, bodyFont, PdfBrushes.Black,
                    new PointF(pageWidth / 2, y));
            }
            y += 16;
        }

        y += 12;

        // Participants
        if (report.ParticipantSummaries.Count > 0)
        {
            graphics.DrawString("Participant Leaderboard", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
            y += 18;

            y = DrawTableHeader(graphics, y, pageWidth, smallFont, "Participant", "Sessions", "Score", "Actions", "Avg Score", "Role");

            // Rows are ordered by total score here, at draw time, so the order in the report DTO
            // does not matter.
            foreach (var p in report.ParticipantSummaries.OrderByDescending(p => p.TotalScore))
            {
                // When a row would fall within 60 points of the bottom, drawing moves to a fresh
                // page. The table header is not repeated on that new page.
                if (y > pageHeight - 60)
                {
                    // y restarts at 12 on the new page, leaving a small top gap, because the
                    // header bar is drawn only on the first page.
                    graphics = doc.Pages.Add().Graphics;
                    y = 12;
                }

                y = DrawTableRow(graphics, y, pageWidth, bodyFont,
                    p.DisplayName, p.SessionsPlayed.ToString(), p.TotalScore.ToString("N0"),
                    p.TotalActions.ToString(), p.AverageScore.ToString("N1"), p.PrimaryRole);
            }
            y += 12;
        }

        // Train summaries
        if (report.TrainSummaries.Count > 0)
        {
            // A new section starts on a new page if fewer than 80 points remain, so its title and
            // header are not stranded at the bottom.
            if (y > pageHeight - 80)
            {
                graphics = doc.Pages.Add().Graphics;
                y = 12;
            }

            graphics.DrawString("Train Operations", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
            y += 18;

            y = DrawTableHeader(graphics, y, pageWidth, smallFont, "Train", "Runs", "Cars Handled", "Est. Miles");
            // Trains are listed by run count, most first.
            foreach (var t in report.TrainSummaries.OrderByDescending(t => t.RunCount))
            {
                if (y > pageHeight - 60)
                {
                    graphics = doc.Pages.Add().Graphics;
                    y = 12;
                }

                y = DrawTableRow(graphics, y, pageWidth, bodyFont,
                    t.TrainSymbol, t.RunCount.ToString(), t.CarsHandled.ToString(), t.MilesRun.ToString("N1"));
            }
        }

        return y;
    }

    /// <summary>
    /// Draws the car movement overview, then the car-type and commodity tables, paginating with the
    /// same 60- and 80-point thresholds.
    /// </summary>
    private float DrawCarMovement(PdfDocument doc, PdfGraphics graphics,
        CarMovementReport report, float y, float pageWidth, float pageHeight)
    {
        var sectionFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);

        // Overview
        graphics.DrawString("Overview", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
        y += 18;

        graphics.DrawString($"Total Cars Moved: {report.TotalCarsMoved}", bodyFont, PdfBrushes.Black, new PointF(0, y));
        graphics.DrawString($"Loaded: {report.LoadedCars}  |  Empty: {report.EmptyCars}",
            bodyFont, PdfBrushes.Black, new PointF(pageWidth / 2, y));
        y += 16;

        // AverageCycleTimeHours is shown with one decimal, so 2.96 displays as 3.0.
        graphics.DrawString($"Avg Cycle Time: {report.AverageCycleTimeHours:N1} hours", bodyFont, PdfBrushes.Black, new PointF(0, y));
        y += 24;

        // By car type
        if (report.MovementsByCarType.Count > 0)
        {
            graphics.DrawString("Movements by Car Type", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
            y += 18;

            y = DrawTableHeader(graphics, y, pageWidth, smallFont, "AAR Type", "Total", "Loaded", "Empty");
            foreach (var ct in report.MovementsByCarType)
            {
                if (y > pageHeight - 60)
                {
                    graphics = doc.Pages.Add().Graphics;
                    y = 12;
                }
                // Car types keep the order set when the report was built, largest count first.
                y = DrawTableRow(graphics, y, pageWidth, bodyFont,
                    ct.CarType, ct.Count.ToString(), ct.Loaded.ToString(), ct.Empty.ToString());
            }
            y += 12;
        }

        // By commodity
        if (report.MovementsByCommodity.Count > 0)
        {
            if (y > pageHeight - 80)
            {
                graphics = doc.Pages.Add().Graphics;
                y = 12;
            }

            graphics.DrawString("Movements by Commodity", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
            y += 18;

            y = DrawTableHeader(graphics, y, pageWidth, smallFont, "Commodity", "Cars", "Tons", "Avg Hours");
            foreach (var cm in report.MovementsByCommodity)
            {
                if (y > pageHeight - 60)
                {
                    graphics = doc.Pages.Add().Graphics;
                    y = 12;
                }
                y = DrawTableRow(graphics, y, pageWidth, bodyFont,
                    cm.CommodityType, cm.CarsLoaded.ToString(), cm.TonsShipped.ToString("N0"),
                    cm.AverageTransitHours.ToString("N1"));
            }
        }

        return y;
    }

    /// <summary>
    /// Draws the industry overview and one detail row per industry, in the order the report holds.
    /// </summary>
    private float DrawIndustryService(PdfDocument doc, PdfGraphics graphics,
        IndustryServiceReport report, float y, float pageWidth, float pageHeight)
    {
        var sectionFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);

        graphics.DrawString("Overview", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
        y += 18;

        graphics.DrawString($"Industries Served: {report.TotalIndustriesServed}", bodyFont, PdfBrushes.Black, new PointF(0, y));
        graphics.DrawString($"Cars Spotted: {report.TotalCarsSpotted}  |  Pulled: {report.TotalCarsPulled}",
            bodyFont, PdfBrushes.Black, new PointF(pageWidth / 2, y));
        y += 16;

        graphics.DrawString($"Avg Spot Time: {report.AverageSpotTimeHours:N1} hours", bodyFont, PdfBrushes.Black,
            new PointF(0, y));
        y += 24;

        if (report.IndustryDetails.Count > 0)
        {
            graphics.DrawString("Industry Details", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
            y += 18;

            y = DrawTableHeader(graphics, y, pageWidth, smallFont, "Industry", "Type", "Spotted", "Pulled", "Commodities");
            foreach (var ind in report.IndustryDetails)
            {
                if (y > pageHeight - 60)
                {
                    graphics = doc.Pages.Add().Graphics;
                    y = 12;
                }
                // Only the first three commodities are joined, and DrawTableRow still cuts the
                // joined text to 20 characters. "Coal, Grain, Lumber" fits, but longer lists end
                // in an ellipsis.
                y = DrawTableRow(graphics, y, pageWidth, bodyFont,
                    ind.IndustryName, ind.IndustryType, ind.CarsSpotted.ToString(),
                    ind.CarsPulled.ToString(), string.Join(", ", ind.CommoditiesHandled.Take(3)));
            }
        }

        return y;
    }

    /// <summary>
    /// Draws the locomotive totals and one row per locomotive, with percentages formatted with a
    /// trailing percent sign.
    /// </summary>
    private float DrawLocomotiveUtilization(PdfDocument doc, PdfGraphics graphics,
        LocomotiveUtilizationReport report, float y, float pageWidth, float pageHeight)
    {
        var sectionFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);

        graphics.DrawString("Overview", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
        y += 18;

        graphics.DrawString($"Total Locomotives: {report.TotalLocomotives}", bodyFont, PdfBrushes.Black, new PointF(0, y));
        graphics.DrawString($"Avg Utilization: {report.AverageUtilizationPercent:N1}%",
            bodyFont, PdfBrushes.Black, new PointF(pageWidth / 2, y));
        y += 16;

        graphics.DrawString($"Total Mileage: {report.TotalMileage:N1} miles", bodyFont, PdfBrushes.Black, new PointF(0, y));
        y += 24;

        if (report.LocomotiveDetails.Count > 0)
        {
            graphics.DrawString("Locomotive Details", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
            y += 18;

            y = DrawTableHeader(graphics, y, pageWidth, smallFont, "Road", "Number", "Util %", "Miles", "Hours", "Trains");
            foreach (var loco in report.LocomotiveDetails)
            {
                if (y > pageHeight - 60)
                {
                    graphics = doc.Pages.Add().Graphics;
                    y = 12;
                }
                y = DrawTableRow(graphics, y, pageWidth, bodyFont,
                    loco.RoadName, loco.RoadNumber, $"{loco.UtilizationPercent:N1}%",
                    loco.MilesRun.ToString("N1"), loco.HoursInService.ToString("N1"), loco.TrainsRun.ToString());
            }
        }

        return y;
    }

    /// <summary>
    /// Draws the revenue totals, then the commodity and route tables. Money values carry a literal
    /// dollar sign and two decimals, while the per-car-mile average keeps four.
    /// </summary>
    private float DrawRevenueTonMiles(PdfDocument doc, PdfGraphics graphics,
        RevenueTonMilesReport report, float y, float pageWidth, float pageHeight)
    {
        var sectionFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);

        graphics.DrawString("Overview", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
        y += 18;

        graphics.DrawString($"Total Revenue Ton-Miles: {report.TotalRevenueTonMiles:N0}",
            bodyFont, PdfBrushes.Black, new PointF(0, y));
        graphics.DrawString($"Avg Revenue/Car-Mile: ${report.AverageRevenuePerCarMile:N4}",
            bodyFont, PdfBrushes.Black, new PointF(pageWidth / 2, y));
        y += 24;

        if (report.ByCommodity.Count > 0)
        {
            graphics.DrawString("Revenue by Commodity", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
            y += 18;

            y = DrawTableHeader(graphics, y, pageWidth, smallFont, "Commodity", "Ton-Miles", "Revenue", "Cars");
            foreach (var c in report.ByCommodity)
            {
                if (y > pageHeight - 60)
                {
                    graphics = doc.Pages.Add().Graphics;
                    y = 12;
                }
                y = DrawTableRow(graphics, y, pageWidth, bodyFont,
                    c.CommodityType, c.TonMiles.ToString("N0"), $"${c.Revenue:N2}", c.CarsShipped.ToString());
            }
            y += 12;
        }

        if (report.RouteProfitability.Count > 0)
        {
            if (y > pageHeight - 80)
            {
                graphics = doc.Pages.Add().Graphics;
                y = 12;
            }

            graphics.DrawString("Route Profitability", sectionFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
            y += 18;

            y = DrawTableHeader(graphics, y, pageWidth, smallFont, "Origin", "Destination", "Ton-Miles", "Revenue", "Cars");
            foreach (var r in report.RouteProfitability)
            {
                if (y > pageHeight - 60)
                {
                    graphics = doc.Pages.Add().Graphics;
                    y = 12;
                }
                y = DrawTableRow(graphics, y, pageWidth, bodyFont,
                    r.OriginIndustry, r.DestinationIndustry, r.TonMiles.ToString("N0"),
                    $"${r.Revenue:N2}", r.CarsShipped.ToString());
            }
        }

        return y;
    }

    /// <summary>
    /// Draws a 16-point gray band with column labels and a thin rule, and returns y advanced by 22.
    /// On the 540-point client width, six columns are 90 points wide and labels are inset 4 points.
    /// </summary>
    private float DrawTableHeader(PdfGraphics graphics, float y, float pageWidth,
        PdfFont font, params string[] columns)
    {
        graphics.DrawRectangle(new PdfSolidBrush(LightGray), 0, y, pageWidth, 16);
        // Columns split the width evenly, so a row must pass the same number of values as its
        // header to line up.
        var colWidth = pageWidth / columns.Length;
        for (int i = 0; i < columns.Length; i++)
        {
            graphics.DrawString(columns[i], font, PdfBrushes.DarkGray, new PointF(i * colWidth + 4, y + 2));
        }
        y += 18;
        graphics.DrawLine(new PdfPen(PdfBrushes.LightGray, 0.5f), 0, y, pageWidth, y);
        y += 4;
        return y;
    }

    /// <summary>
    /// Draws one line of values with no wrapping or background and returns y advanced by 16. On a
    /// 720-point page, a section keeps adding rows until y passes 660.
    /// </summary>
    private float DrawTableRow(PdfGraphics graphics, float y, float pageWidth,
        PdfFont font, params string[] values)
    {
        var colWidth = pageWidth / values.Length;
        for (int i = 0; i < values.Length; i++)
        {
            var v = values[i];
            // Values longer than 20 characters are cut to 17 characters plus "...", so 20
            // characters is the most any cell shows.
            if (v.Length > 20) v = v.Substring(0, 17) + "...";
            graphics.DrawString(v, font, PdfBrushes.Black, new PointF(i * colWidth + 4, y));
        }
        y += 16;
        return y;
    }

    /// <summary>
    /// Runs once after all drawing and loops over every page in the document, writing a rule, the
    /// page number out of the total, and the export time.
    /// </summary>
    private void DrawPageFooter(PdfDocument document)
    {
        var font = new PdfStandardFont(PdfFontFamily.Helvetica, 8);

        for (int i = 0; i < document.Pages.Count; i++)
        {
            var currentPage = document.Pages[i];
            var pageGraphics = currentPage.Graphics;
            var pageSize = currentPage.GetClientSize();
            // The footer sits 20 points above the bottom of the client area, inside the 60-point
            // limit that rows keep clear of.
            float footerY = pageSize.Height - 20;

            pageGraphics.DrawLine(new PdfPen(PdfBrushes.LightGray, 0.5f), 0, footerY, pageSize.Width, footerY);
            // The text sits 6 points below the rule, and the timestamp starts 160 points from the
            // right edge of the client area.
            footerY += 6;
            pageGraphics.DrawString($"NorraTia Operations Report — Page {i + 1} of {document.Pages.Count}",
                font, PdfBrushes.Gray, new PointF(0, footerY));
            // The footer takes its time from the current time at export, so it can differ from
            // GeneratedAtUtc shown in the header.
            pageGraphics.DrawString($"Generated {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC",
                font, PdfBrushes.Gray, new PointF(pageSize.Width - 160, footerY));
        }
    }
}
