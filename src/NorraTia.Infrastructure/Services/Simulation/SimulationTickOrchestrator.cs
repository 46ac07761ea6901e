/*
 * Runs one simulation tick for a layout by calling each subsystem's ProcessTick one after another
 * on the caller's thread, in the fixed order written and grouped into five numbered phases. Each
 * call goes through a wrapper that times it and catches its exceptions, so a failing subsystem is
 * recorded and logged, and the later ones still run. The per-subsystem timings and the total
 * duration are kept per layout as that layout's latest diagnostics, which can be read back later.
 * A tick whose total exceeds 50 ms also logs a warning naming the slower subsystems.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
namespace NorraTia.Infrastructure.Services.Simulation;

public class SimulationTickOrchestrator : ISimulationTickOrchestrator
{
    private readonly ILogger<SimulationTickOrchestrator> _logger;

    // Injected services in proper dependency order
    private readonly ITimerService _timerService;
    private readonly IActionDispatchService _actionDispatchService;
    private readonly ISpeedCalibrationService _speedCalibrationService;
    private readonly IDynamicCalibrationService _dynamicCalibrationService;
    private readonly IContactService _contactService;
    private readonly IRouteDefinitionService _routeDefinitionService;
    private readonly IInterlockingService _interlockingService;
    private readonly ITurntableService _turntableService;
    private readonly ITrainControlService _trainControlService;
    private readonly IAutoTrainService _autoTrainService;
    private readonly ISpontaneousRunService _spontaneousRunService;
    private readonly IPanelControlService _panelControlService;
    private readonly IExternalPanelService _externalPanelService;
    private readonly ISystemMonitorService _systemMonitorService;
    private readonly IFacilityService _facilityService;

    /// <summary>
    /// Holds only the most recent tick's diagnostics for each layout id; each tick replaces its
    /// layout's entry, and entries are never removed. ConcurrentDictionary lets
    /// GetLastTickDiagnostics read while Tick writes from another thread, without an extra lock.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TickDiagnostics> _lastDiagnostics = new();

    public SimulationTickOrchestrator(
        ILogger<SimulationTickOrchestrator> logger,
        ITimerService timerService,
        IActionDispatchService actionDispatchService,
        ISpeedCalibrationService speedCalibrationService,
        IDynamicCalibrationService dynamicCalibrationService,
        IContactService contactService,
        IRouteDefinitionService routeDefinitionService,
        IInterlockingService interlockingService,
        ITurntableService turntableService,
        ITrainControlService trainControlService,
        IAutoTrainService autoTrainService,
        ISpontaneousRunService spontaneousRunService,
        IPanelControlService panelControlService,
        IExternalPanelService externalPanelService,
        ISystemMonitorService systemMonitorService,
        IFacilityService facilityService)
    {
        _logger = logger;
        _timerService = timerService;
        _actionDispatchService = actionDispatchService;
        _speedCalibrationService = speedCalibrationService;
        _dynamicCalibrationService = dynamicCalibrationService;
        _contactService = contactService;
        _routeDefinitionService = routeDefinitionService;
        _interlockingService = interlockingService;
        _turntableService = turntableService;
        _trainControlService = trainControlService;
        _autoTrainService = autoTrainService;
        _spontaneousRunService = spontaneousRunService;
        _panelControlService = panelControlService;
        _externalPanelService = externalPanelService;
        _systemMonitorService = systemMonitorService;
        _facilityService = facilityService;
    }

    /// <summary>
    /// Every subsystem gets the same layoutId and simulatedElapsed. Calls are not parallel, so the
    /// tick's total time is roughly the sum of the subsystem times plus wrapper overhead.
    /// </summary>
    public void Tick(Guid layoutId, TimeSpan simulatedElapsed)
    {
        // Started before the first subsystem and stopped after the last, so TotalDuration covers
        // all phases, including the time spent timing and logging inside TickSubsystem.
        var totalSw = Stopwatch.StartNew();
        var timings = new List<SubsystemTickTiming>(14);

        // ─── Phase 1: Timing & Calibration infrastructure ───────────────
        timings.Add(TickSubsystem(1, "TimerService", () =>
            _timerService.ProcessTick(layoutId, simulatedElapsed)));
        timings.Add(TickSubsystem(1, "ActionDispatchService", () =>
            _actionDispatchService.ProcessTick(layoutId, simulatedElapsed)));
        timings.Add(TickSubsystem(1, "SpeedCalibrationService", () =>
            _speedCalibrationService.ProcessTick(layoutId, simulatedElapsed)));
        timings.Add(TickSubsystem(1, "DynamicCalibrationService", () =>
            _dynamicCalibrationService.ProcessTick(layoutId, simulatedElapsed)));

        // ─── Phase 2: Interlocking infrastructure ───────────────────────
        timings.Add(TickSubsystem(2, "ContactService", () =>
            _contactService.ProcessTick(layoutId, simulatedElapsed)));
        timings.Add(TickSubsystem(2, "RouteDefinitionService", () =>
            _routeDefinitionService.ProcessTick(layoutId, simulatedElapsed)));
        timings.Add(TickSubsystem(2, "InterlockingService", () =>
            _interlockingService.ProcessTick(layoutId, simulatedElapsed)));
        timings.Add(TickSubsystem(2, "TurntableService", () =>
            _turntableService.ProcessTick(layoutId, simulatedElapsed)));

        // ─── Phase 3: Train operations ──────────────────────────────────
        timings.Add(TickSubsystem(3, "TrainControlService", () =>
            _trainControlService.ProcessTick(layoutId, simulatedElapsed)));
        timings.Add(TickSubsystem(3, "AutoTrainService", () =>
            _autoTrainService.ProcessTick(layoutId, simulatedElapsed)));
        timings.Add(TickSubsystem(3, "SpontaneousRunService", () =>
            _spontaneousRunService.ProcessTick(layoutId, simulatedElapsed)));

        // ─── Phase 4: Panels and monitoring ─────────────────────────────
        timings.Add(TickSubsystem(4, "PanelControlService", () =>
            _panelControlService.ProcessTick(layoutId, simulatedElapsed)));
        timings.Add(TickSubsystem(4, "ExternalPanelService", () =>
            _externalPanelService.ProcessTick(layoutId, simulatedElapsed)));
        // This subsystem's ProcessTick takes only the layout id, so simulatedElapsed is not passed
        // on here.
        timings.Add(TickSubsystem(4, "SystemMonitorService", () =>
            _systemMonitorService.ProcessTick(layoutId)));

        // ─── Phase 5: Facility orchestration ────────────────────────────
        timings.Add(TickSubsystem(5, "FacilityService", () =>
            _facilityService.ProcessTick(layoutId, simulatedElapsed)));

        totalSw.Stop();
        // The stored list has one entry per subsystem in call order, and failed subsystems appear
        // with Succeeded false rather than being dropped. A new TickDiagnostics object replaces
        // the layout's previous one instead of updating it.
        _lastDiagnostics[layoutId] = new TickDiagnostics
        {
            LayoutId = layoutId,
            TotalDuration = totalSw.Elapsed,
            SubsystemTimings = timings
        };

        // Threshold-based warning for any tick exceeding 50ms — operational signal.
        if (totalSw.ElapsedMilliseconds > 50)
        {
            // The breakdown keeps only subsystems over 5 ms, and an empty breakdown is possible
            // when no single one crosses that. Example: a 62 ms tick with TrainControlService at
            // 40 ms, FacilityService at 12 ms and the rest near 1 ms logs
            // "TrainControlService=40.0ms, FacilityService=12.0ms". ElapsedMilliseconds is a whole
            // number, so a 50.9 ms tick reads as 50 and gives no warning.
            _logger.LogWarning(
                "[TickOrchestrator] Layout {LayoutId} tick took {Elapsed}ms — subsystem breakdown: {Breakdown}",
                layoutId,
                totalSw.ElapsedMilliseconds,
                string.Join(", ", timings
                    .Where(t => t.Duration.TotalMilliseconds > 5)
                    .Select(t => $"{t.SubsystemName}={t.Duration.TotalMilliseconds:F1}ms")));
        }
    }

    /// <summary>
    /// Returns null for a layout that has never been ticked by this instance. Otherwise it returns
    /// the stored object itself, including the same timings list Tick built.
    /// </summary>
    public TickDiagnostics? GetLastTickDiagnostics(Guid layoutId)
    {
        return _lastDiagnostics.TryGetValue(layoutId, out var d) ? d : null;
    }

    /// <summary>
    /// Catching every exception here is what keeps one subsystem's failure from aborting the rest
    /// of the tick. The stopwatch is stopped on both paths, so Duration also covers time spent
    /// before a throw.
    /// </summary>
    private SubsystemTickTiming TickSubsystem(int phase, string name, Action action)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            action();
            sw.Stop();
            return new SubsystemTickTiming
            {
                SubsystemName = name,
                Phase = phase,
                Duration = sw.Elapsed,
                Succeeded = true
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            // The exception is logged with its stack trace, while only its Message is kept in the
            // returned timing.
            _logger.LogError(ex, "[TickOrchestrator] {Subsystem} threw during ProcessTick for layout", name);
            return new SubsystemTickTiming
            {
                SubsystemName = name,
                Phase = phase,
                Duration = sw.Elapsed,
                Succeeded = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
