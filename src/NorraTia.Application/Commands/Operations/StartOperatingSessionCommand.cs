/*
 * Prepares an operating session by optionally routing every car on the layout, then building each
 * live train and generating its switchlists, and totals the results. The handler first confirms
 * that the session exists for the organization and is not soft-deleted. It routes cars when
 * RouteCarsBefore is set, loads all non-deleted trains for the layout, builds them one at a time
 * in Normal mode, and then asks for switchlists for every loaded train. Failed builds become
 * warnings rather than errors; only an exception turns the whole result into a failure.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Operations;

public class StartOperatingSessionCommand : ICommand<StartOperatingSessionResult>
{
    public Guid SessionId { get; set; }
    public Guid LayoutId { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Defaults to true, so callers that omit it get routing before any train is built.
    /// </summary>
    public bool RouteCarsBefore { get; set; } = true;
}

public class StartOperatingSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int TrainsBuilt { get; set; }
    public int TotalCarsAssigned { get; set; }
    public int SwitchlistsGenerated { get; set; }
    public int TotalMoves { get; set; }
    /// <summary>
    /// Collects failure messages for trains that did not build, plus the warnings passed up from
    /// successful builds; it starts initialised so entries can be added without null checks.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
}

public class StartOperatingSessionCommandHandler : ICommandHandler<StartOperatingSessionCommand, StartOperatingSessionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITrainBuildingService _trainBuildingService;
    private readonly ICarRoutingService _carRoutingService;
    private readonly ILogger<StartOperatingSessionCommandHandler> _logger;

    public StartOperatingSessionCommandHandler(
        IApplicationDbContext context,
        ITrainBuildingService trainBuildingService,
        ICarRoutingService carRoutingService,
        ILogger<StartOperatingSessionCommandHandler> logger)
    {
        _context = context;
        _trainBuildingService = trainBuildingService;
        _carRoutingService = carRoutingService;
        _logger = logger;
    }

    public async Task<StartOperatingSessionResult> HandleAsync(
        StartOperatingSessionCommand command, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The session is only checked for existence here; every later step uses LayoutId from
            // the command.
            var session = await _context.OperatingSessions
                .FirstOrDefaultAsync(s => s.Id == command.SessionId
                    && s.OrganizationId == command.OrganizationId
                    && s.DeletedAt == null, cancellationToken);

            if (session == null)
            {
                return new StartOperatingSessionResult
                {
                    Success = false,
                    ErrorMessage = "Operating session not found"
                };
            }

            var result = new StartOperatingSessionResult { Success = true };

            // Route cars first if requested
            if (command.RouteCarsBefore)
            {
                // Runs before trains are loaded and built, so the builds see whatever routing
                // changed; its return value is not inspected.
                await _carRoutingService.RouteAllCarsAsync(
                    command.LayoutId,
                    command.OrganizationId,
                    cancellationToken);
            }

            // Get all trains on the layout
            var trains = await _context.Trains
                .Where(t => t.LayoutId == command.LayoutId 
                    && t.OrganizationId == command.OrganizationId
                    && t.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // An empty layout still returns Success true, with this warning and zero counts, and
            // skips switchlist generation.
            if (trains.Count == 0)
            {
                result.Warnings.Add("No trains found on layout");
                return result;
            }

            // Build each train
            foreach (var train in trains)
            {
                var buildRequest = new BuildTrainRequest
                {
                    TrainId = train.Id,
                    LayoutId = command.LayoutId,
                    OrganizationId = command.OrganizationId,
                    BuildMode = BuildMode.Normal
                };

                var buildResult = await _trainBuildingService.BuildTrainAsync(buildRequest, cancellationToken);

                // A successful build with no cars is not counted and adds no warning; for example,
                // three trains yielding 5, 0 and 2 cars give TrainsBuilt 2 and TotalCarsAssigned
                // 7.
                if (buildResult.Success && buildResult.Cars.Count > 0)
                {
                    result.TrainsBuilt++;
                    result.TotalCarsAssigned += buildResult.Cars.Count;
                    result.Warnings.AddRange(buildResult.Warnings);
                }
                else if (!buildResult.Success)
                {
                    result.Warnings.Add($"Failed to build train {train.Name}: {buildResult.ErrorMessage}");
                }
            }

            // Generate switchlists for all trains
            foreach (var train in trains)
            {
                // Switchlists are requested for every loaded train, including trains whose build
                // failed or produced no cars.
                var switchlists = await _trainBuildingService.GenerateSwitchlistsAsync(
                    train.Id, 
                    cancellationToken);

                foreach (var sl in switchlists)
                {
                    result.SwitchlistsGenerated++;
                    // Each pickup and each setout counts as one move, so a switchlist with 3
                    // pickups and 4 setouts adds 7.
                    result.TotalMoves += sl.Pickups.Count + sl.Setouts.Count;
                }
            }

            _logger.LogInformation(
                "Started operating session {SessionId}: {Trains} trains built, {Cars} cars, {Switchlists} switchlists",
                command.SessionId, result.TrainsBuilt, result.TotalCarsAssigned, result.SwitchlistsGenerated);

            return result;
        }
        catch (Exception ex)
        {
            // Counts and warnings gathered so far are dropped here, because a new result carrying
            // only the fixed message is returned.
            _logger.LogError(ex, "Error starting operating session {SessionId}", command.SessionId);
            return new StartOperatingSessionResult
            {
                Success = false,
                ErrorMessage = "An error occurred while starting the operating session"
            };
        }
    }
}
