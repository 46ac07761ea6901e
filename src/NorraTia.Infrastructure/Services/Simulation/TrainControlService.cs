/*
 * Keeps per-train control and bookkeeping state for simulated layouts in memory, keyed first by
 * layout and then by train. Every public method goes through GetOrCreateState, so even reading a
 * value for an unknown train creates a default entry with a zero odometer and resources at 100
 * percent. ProcessTick takes the virtual trains from the simulation engine and advances each one's
 * odometer, runtime and consumption by the elapsed time. Maintenance status is derived from those
 * running totals, measured against snapshots taken by RecordMaintenance. Speed profiles convert
 * between DCC steps and mph, and an emergency brake is forwarded to the engine as a command.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Simulation;

public class TrainControlService : ITrainControlService
{
    private readonly ILogger<TrainControlService> _logger;
    private readonly ISimulationEngine _simulationEngine;
    /// <summary>
    /// Two-level map from layout id to train id to that train's state; inner maps are created on
    /// first use and nothing here removes them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, TrainControlState>> _states = new();

    public TrainControlService(
        ILogger<TrainControlService> logger,
        ISimulationEngine simulationEngine)
    {
        _logger = logger;
        _simulationEngine = simulationEngine;
    }

    /// <summary>
    /// GetOrAdd on both levels lets concurrent first calls race safely: a factory may run more than
    /// once, but only one stored instance wins and is returned to all callers.
    /// </summary>
    private TrainControlState GetOrCreateState(Guid layoutId, Guid trainId)
    {
        var layoutStates = _states.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, TrainControlState>());
        return layoutStates.GetOrAdd(trainId, _ => new TrainControlState());
    }

    public decimal GetOdometer(Guid layoutId, Guid trainId)
    {
        var state = GetOrCreateState(layoutId, trainId);
        return state.OdometerFeet;
    }

    public void ResetOdometer(Guid layoutId, Guid trainId)
    {
        var state = GetOrCreateState(layoutId, trainId);
        state.OdometerFeet = 0m;
    }

    public void UpdateOdometer(Guid layoutId, Guid trainId, int currentSpeedMph, TimeSpan elapsed)
    {
        // Non-positive speed returns before any state is created, so stopped or
        // reversing-as-negative trains add no distance.
        if (currentSpeedMph <= 0) return;

        var state = GetOrCreateState(layoutId, trainId);
        // Convert MPH to feet per second: mph * 5280 feet-per-mile / 3600 seconds-per-hour
        decimal feetPerSecond = currentSpeedMph * 5280m / 3600m;
        // Example: 30 mph gives 30 * 5280 / 3600 = 44 ft/s, so a 2-second tick adds 88 feet.
        state.OdometerFeet += feetPerSecond * (decimal)elapsed.TotalSeconds;
    }

    public void SetSpeedProfile(Guid layoutId, Guid trainId, SpeedProfile profile)
    {
        var state = GetOrCreateState(layoutId, trainId);
        state.SpeedProfile = profile;
    }

    public SpeedProfile GetSpeedProfile(Guid layoutId, Guid trainId)
    {
        var state = GetOrCreateState(layoutId, trainId);
        return state.SpeedProfile;
    }

    /// <summary>
    /// Without a profile or with an empty one, the step number is returned unchanged as the mph
    /// value.
    /// </summary>
    public int DccStepToMph(Guid layoutId, Guid trainId, int dccStep)
    {
        var profile = GetSpeedProfile(layoutId, trainId);
        if (profile is null || profile.StepToMph.Count == 0) return dccStep;

        // Example of interpolation with profile {10: 20, 20: 40} and step 15: lower is (10, 20),
        // upper is (20, 40), fraction 0.5, result 20 + 0.5 * 20 = 30.
        if (profile.StepToMph.TryGetValue(dccStep, out var mph)) return mph;

        // Linear interpolation between neighboring steps
        var lower = profile.StepToMph.Where(kv => kv.Key <= dccStep).OrderByDescending(kv => kv.Key).FirstOrDefault();
        // FirstOrDefault yields a default pair with Key 0 and Value 0 when no step lies on that
        // side, so a step below every key interpolates from (0, 0).
        var upper = profile.StepToMph.Where(kv => kv.Key >= dccStep).OrderBy(kv => kv.Key).FirstOrDefault();

        // Zero keys on both sides are taken to mean no neighbour was found, and the raw step is
        // returned.
        if (lower.Key == 0 && upper.Key == 0) return dccStep;
        if (lower.Key == upper.Key) return lower.Value;

        decimal fraction = (decimal)(dccStep - lower.Key) / (upper.Key - lower.Key);
        // The int cast truncates toward zero, so 29.9 mph becomes 29.
        return (int)(lower.Value + fraction * (upper.Value - lower.Value));
    }

    public int MphToDccStep(Guid layoutId, Guid trainId, int targetMph)
    {
        var profile = GetSpeedProfile(layoutId, trainId);
        // Mirrors DccStepToMph: with no usable profile the mph value is returned as the step.
        if (profile is null || profile.StepToMph.Count == 0) return targetMph;

        // Picks the step whose mapped mph is closest to the target; OrderBy is stable, so on a tie
        // the pair enumerated first wins.
        return profile.StepToMph
            .OrderBy(kv => Math.Abs(kv.Value - targetMph))
            .First().Key;
    }

    public void SetBrakeIntensity(Guid layoutId, Guid trainId, decimal intensity)
    {
        var state = GetOrCreateState(layoutId, trainId);
        // Out-of-range input is clamped, e.g. 1.5 becomes 1 and -0.2 becomes 0.
        state.BrakeIntensity = Math.Clamp(intensity, 0m, 1m);
    }

    public decimal GetBrakeIntensity(Guid layoutId, Guid trainId)
    {
        var state = GetOrCreateState(layoutId, trainId);
        return state.BrakeIntensity;
    }

    /// <summary>
    /// Sets full brake locally, queues an emergency stop, then processes the layout's pending queue
    /// right away, which also runs any other commands already waiting there.
    /// </summary>
    public void ApplyEmergencyBrake(Guid layoutId, Guid trainId)
    {
        var state = GetOrCreateState(layoutId, trainId);
        state.BrakeIntensity = 1.0m;

        _simulationEngine.EnqueueCommand(layoutId, new EmergencyStopCommand { TrainId = trainId });
        _simulationEngine.ProcessPendingCommands(layoutId);
    }

    public void SetStartDelay(Guid layoutId, Guid trainId, int delayMs)
    {
        var state = GetOrCreateState(layoutId, trainId);
        // Negative delays are stored as 0.
        state.StartDelayMs = Math.Max(0, delayMs);
    }

    public int GetStartDelay(Guid layoutId, Guid trainId)
    {
        var state = GetOrCreateState(layoutId, trainId);
        return state.StartDelayMs;
    }

    public void SetFunctionMap(Guid layoutId, Guid trainId, EngineFunctionMap functionMap)
    {
        var state = GetOrCreateState(layoutId, trainId);
        state.FunctionMap = functionMap;
    }

    public EngineFunctionMap GetFunctionMap(Guid layoutId, Guid trainId)
    {
        var state = GetOrCreateState(layoutId, trainId);
        return state.FunctionMap;
    }

    public void ToggleFunction(Guid layoutId, Guid trainId, int functionNumber, bool active)
    {
        var state = GetOrCreateState(layoutId, trainId);
        // Records the requested state for any function number, whether or not the function map
        // defines it.
        state.FunctionStates[functionNumber] = active;
    }

    public IReadOnlyDictionary<int, bool> GetFunctionStates(Guid layoutId, Guid trainId)
    {
        var state = GetOrCreateState(layoutId, trainId);
        // Returns the live concurrent dictionary, so callers see later toggles and auto-triggers.
        return state.FunctionStates;
    }

    public void ProcessAutoTriggers(Guid layoutId, Guid trainId, TrainEvent trainEvent)
    {
        var state = GetOrCreateState(layoutId, trainId);
        if (state.FunctionMap is null) return;

        // Activation is checked before deactivation, so an event listed in both sets leaves the
        // function off.
        foreach (var (functionNumber, def) in state.FunctionMap.Functions)
        {
            if (def.AutoActivateOn.Contains(trainEvent))
            {
                state.FunctionStates[functionNumber] = true;
                _logger.LogDebug("Auto-activated F{Func} ({Name}) on {Event} for train {TrainId}",
                    functionNumber, def.Name, trainEvent, trainId);
            }

            if (def.AutoDeactivateOn.Contains(trainEvent))
            {
                state.FunctionStates[functionNumber] = false;
                _logger.LogDebug("Auto-deactivated F{Func} ({Name}) on {Event} for train {TrainId}",
                    functionNumber, def.Name, trainEvent, trainId);
            }
        }
    }

    public TrainMaintenanceStatus GetMaintenanceStatus(Guid layoutId, Guid trainId)
    {
        var state = GetOrCreateState(layoutId, trainId);
        // Falls back to a fresh MaintenanceIntervals with its defaults when none were set.
        var intervals = state.MaintenanceIntervals ?? new MaintenanceIntervals();

        decimal sinceHours = state.TotalRuntimeHours - state.RuntimeAtLastService;
        // Example: runtime 12.5 h with 2.5 h at last service gives 10 h; odometer 105,600 ft with
        // 0 at last service gives 20 miles.
        decimal sinceMiles = (state.OdometerFeet - state.OdometerAtLastService) / 5280m;

        // Due when either threshold is reached; when both are, the due type reports "Hours"
        // because that test is evaluated first.
        bool serviceDue = sinceHours >= intervals.ServiceIntervalHours
                || sinceMiles >= intervals.ServiceIntervalMiles;

        // NextServiceDue adds only the hours interval, as wall-clock time, to the last service
        // date, and stays null until maintenance has been recorded.
        return new TrainMaintenanceStatus
        {
            TotalRuntimeHours = state.TotalRuntimeHours,
            RuntimeSinceLastService = sinceHours,
            OdometerSinceLastService = sinceMiles,
            ServiceDue = serviceDue,
            ServiceDueType = serviceDue
                ? (sinceHours >= intervals.ServiceIntervalHours ? "Hours" : "Mileage")
                : null,
            LastServiceDate = state.LastServiceDate,
            NextServiceDue = state.LastServiceDate?.AddHours((double)intervals.ServiceIntervalHours)
        };
    }

    public void SetMaintenanceIntervals(Guid layoutId, Guid trainId, MaintenanceIntervals intervals)
    {
        var state = GetOrCreateState(layoutId, trainId);
        state.MaintenanceIntervals = intervals;
    }

    /// <summary>
    /// Snapshots current runtime and odometer so the "since last service" figures restart at zero;
    /// the maintenance type is used only in the log entry.
    /// </summary>
    public void RecordMaintenance(Guid layoutId, Guid trainId, string maintenanceType)
    {
        var state = GetOrCreateState(layoutId, trainId);
        state.LastServiceDate = DateTime.UtcNow;
        state.RuntimeAtLastService = state.TotalRuntimeHours;
        state.OdometerAtLastService = state.OdometerFeet;
        _logger.LogInformation("Recorded maintenance '{Type}' for train {TrainId} at {Hours:F1}h / {Miles:F0}mi",
            maintenanceType, trainId, state.TotalRuntimeHours, state.OdometerFeet / 5280m);
    }

    public void UpdateRuntime(Guid layoutId, Guid trainId, TimeSpan elapsed)
    {
        var state = GetOrCreateState(layoutId, trainId);
        // Accumulates whatever the speed, so ProcessTick adds runtime for stopped trains as well.
        state.TotalRuntimeHours += (decimal)elapsed.TotalHours;
    }

    public ResourceLevels GetResourceLevels(Guid layoutId, Guid trainId)
    {
        var state = GetOrCreateState(layoutId, trainId);
        return new ResourceLevels
        {
            FuelPercent = state.FuelPercent,
            WaterPercent = state.WaterPercent,
            SandPercent = state.SandPercent,
            OilPercent = state.OilPercent
        };
    }

    public void RefillResource(Guid layoutId, Guid trainId, ResourceType resource, decimal amount)
    {
        var state = GetOrCreateState(layoutId, trainId);

        // Each resource is capped at 100 after adding; a resource value not listed falls through
        // the switch and changes nothing.
        switch (resource)
        {
            case ResourceType.Fuel:
                state.FuelPercent = Math.Min(100m, state.FuelPercent + amount);
                break;
            case ResourceType.Water:
                state.WaterPercent = Math.Min(100m, state.WaterPercent + amount);
                break;
            case ResourceType.Sand:
                state.SandPercent = Math.Min(100m, state.SandPercent + amount);
                break;
            case ResourceType.Oil:
                state.OilPercent = Math.Min(100m, state.OilPercent + amount);
                break;
        }
    }

    public void UpdateConsumption(Guid layoutId, Guid trainId, int currentSpeedMph, TimeSpan elapsed)
    {
        // As in UpdateOdometer, non-positive speed consumes nothing and creates no state.
        if (currentSpeedMph <= 0) return;

        var state = GetOrCreateState(layoutId, trainId);
        decimal hours = (decimal)elapsed.TotalHours;

        // Speed factor: higher speed means faster consumption
        decimal speedFactor = currentSpeedMph / 60m;

        // Consumption rates (percent per hour at reference speed)
        decimal fuelRate = 5m;    // 5% per hour
        decimal waterRate = 8m;   // 8% per hour
        decimal sandRate = 2m;    // 2% per hour
        decimal oilRate = 1m;     // 1% per hour

        // Each level is floored at 0 so it never goes negative.
        state.FuelPercent = Math.Max(0m, state.FuelPercent - fuelRate * speedFactor * hours);
        state.WaterPercent = Math.Max(0m, state.WaterPercent - waterRate * speedFactor * hours);
        state.SandPercent = Math.Max(0m, state.SandPercent - sandRate * speedFactor * hours);
        state.OilPercent = Math.Max(0m, state.OilPercent - oilRate * speedFactor * hours);
    }

    public void ProcessTick(Guid layoutId, TimeSpan elapsed)
    {
        var simState = _simulationEngine.GetState(layoutId);
        // Returns quietly when the engine holds no state for the layout.
        if (simState is null) return;

        foreach (var trainState in simState.VirtualTrains)
        {
            int currentSpeed = trainState.CurrentSpeed;
            UpdateOdometer(layoutId, trainState.Id, currentSpeed, elapsed);
            UpdateRuntime(layoutId, trainState.Id, elapsed);
            UpdateConsumption(layoutId, trainState.Id, currentSpeed, elapsed);
        }
    }

    /// <summary>
    /// Mutable per-train record held in _states; resources start full, numeric totals start at
    /// zero, and optional settings start null.
    /// </summary>
    private class TrainControlState
    {
        public decimal OdometerFeet { get; set; }
        public SpeedProfile? SpeedProfile { get; set; }
        public decimal BrakeIntensity { get; set; }
        public int StartDelayMs { get; set; }
        public EngineFunctionMap? FunctionMap { get; set; }
        /// <summary>
        /// Get-only and created with the state, so ToggleFunction and ProcessAutoTriggers can write
        /// to it without a null check.
        /// </summary>
        public ConcurrentDictionary<int, bool> FunctionStates { get; } = new();
        public MaintenanceIntervals? MaintenanceIntervals { get; set; }
        public decimal TotalRuntimeHours { get; set; }
        public decimal RuntimeAtLastService { get; set; }
        public decimal OdometerAtLastService { get; set; }
        public DateTime? LastServiceDate { get; set; }
        public decimal FuelPercent { get; set; } = 100m;
        public decimal WaterPercent { get; set; } = 100m;
        public decimal SandPercent { get; set; } = 100m;
        public decimal OilPercent { get; set; } = 100m;
    }
}
