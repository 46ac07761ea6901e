/*
 * Judges each locomotive at an engine terminal ready or not by fuel, sand and, for steam, water
 * thresholds, then plans servicing, picks outbound power and has an NPC agent decide or narrate.
 * EvaluateTerminalAsync and ServiceLocomotiveAsync both build an NpcContext from the terminal
 * snapshot before calling the agent service. The first turns the agent's action JSON into
 * prioritised HostlerActions; the second uses the agent's reply as narrative and falls back to a
 * generated sentence. BuildPowerConsistAsync never calls the agent and relies only on the
 * readiness rule. EvaluateTerminalAsync, ServiceLocomotiveAsync and BuildPowerConsistAsync catch
 * exceptions and return error results, while AcknowledgeInstructionAsync lets them propagate.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// The engine-terminal hostler: evaluates what needs servicing at the engine house,
/// brings units to the ready track, and builds power consists for outbound trains.
/// </summary>
public class HostlerNpcService : IHostlerNpcService
{
    /// <summary>
    /// Percent thresholds shared by the readiness check and the step planner: IsReady needs at
    /// least 50 and DeriveServicingSteps acts below 50, so a unit at exactly 50 is both ready and
    /// given no step for that supply.
    /// </summary>
    private const double FuelServiceThreshold = 50.0;
    private const double SandServiceThreshold = 50.0;
    private const double WaterServiceThreshold = 50.0;

    private readonly INpcAgentService _agentService;
    private readonly NpcPromptBuilder _promptBuilder;
    private readonly ILogger<HostlerNpcService> _logger;

    public HostlerNpcService(
        INpcAgentService agentService,
        NpcPromptBuilder promptBuilder,
        ILogger<HostlerNpcService> logger)
    {
        _agentService = agentService;
        _promptBuilder = promptBuilder;
        _logger = logger;
    }

    public async Task<HostlerDecisionResult> EvaluateTerminalAsync(
        NpcPersona hostler,
        EngineTerminalContext terminal,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Counted once and reused for both the role prompt and ReadyUnitCount, so the two
            // always agree; BuildNpcContext recomputes its own count for the shortfall note.
            var readyCount = terminal.Locomotives.Count(IsReady);

            var context = BuildNpcContext(hostler, terminal);
            var assignment = BuildAssignment(hostler, terminal);

            // NpcContext is rebuilt with a with expression, so the common terminal context is kept
            // and only the role-specific block is added on top.
            context = context with
            {
                RoleSpecificContext = BuildTerminalStatePrompt(terminal, readyCount)
            };

            var result = await _agentService.MakeDecisionAsync(hostler, assignment, context, cancellationToken);

            if (!result.Success)
            {
                // A failed agent call returns early, so no actions are parsed and the elapsed time
                // is not reported.
                return HostlerDecisionResult.Error(result.ErrorMessage ?? "Terminal evaluation failed");
            }

            // The raw action text passes through two stages: the JSON is split into strings, then
            // each string is classified and numbered in the order the agent gave it.
            var actions = ParseHostlerActions(ParseActionsJson(result.Actions));
            // Elapsed time covers context building, the agent round trip and parsing.
            stopwatch.Stop();

            return new HostlerDecisionResult
            {
                Success = true,
                Summary = result.Decision,
                Actions = actions,
                ReadyUnitCount = readyCount,
                CreditsCharged = result.CreditsCharged,
                ModelUsed = result.ModelUsed,
                ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to evaluate terminal for hostler {Id}", hostler.Id);
            return HostlerDecisionResult.Error($"Terminal evaluation failed: {ex.Message}");
        }
    }

    public async Task<ServicingResult> ServiceLocomotiveAsync(
        NpcPersona hostler,
        string locomotiveId,
        EngineTerminalContext terminal,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Matches by exact, case-sensitive id; if ids repeat, the first unit in the list is
            // serviced.
            var unit = terminal.Locomotives.FirstOrDefault(l => l.LocomotiveId == locomotiveId);
            if (unit == null)
            {
                return ServicingResult.Error($"Locomotive {locomotiveId} is not in the terminal");
            }

            // Reported as Success with NowReadyForService false and a BlockedReason, so callers
            // must check both flags; the agent is not called and no credits are charged.
            if (unit.BadOrdered)
            {
                // Bad-ordered units must go to the shop before they can be readied.
                return new ServicingResult
                {
                    Success = true,
                    LocomotiveId = locomotiveId,
                    NowReadyForService = false,
                    BlockedReason = $"{locomotiveId} is bad-ordered — must go to the shop before it can be readied.",
                    Narrative = $"{locomotiveId} is bad-ordered; left it for the mechanics."
                };
            }

            // Comes back empty for a fully supplied, inspected, lubed unit.
            var steps = DeriveServicingSteps(unit);

            // Only a unit with a current inspection is ready for service once spotted.
            var readyForService = unit.InspectionCurrent && !unit.BadOrdered;

            // Always added last, so the list has at least one step and EstimatedMinutes is at
            // least 10; spotting does not by itself make an uninspected unit ready.
            steps.Add(new ServicingStep { Task = ServicingTask.MoveToReadyTrack, Detail = "Spot on the ready track" });

            var context = BuildNpcContext(hostler, terminal);
            var prompt = BuildServicingPrompt(unit, steps);

            // A new conversation is built per call, with Guid.Empty in the second id slot and no
            // prior messages passed in.
            var conversation = NpcSessionConversation.Create(
                hostler.OrganizationId, Guid.Empty, hostler.Id,
                null, terminal.GameTime, null, null);

            // An unsuccessful reply does not fail servicing; only the narrative falls back and
            // CreditsCharged is still copied.
            var result = await _agentService.SendMessageAsync(hostler, conversation, prompt, context, cancellationToken);

            // Example: fuel 30%, sand 40%, lube due gives Fuel, Sand, Lube, MoveToReadyTrack, so 4
            // × 10 = 40 minutes and the fallback reads "Serviced X: Fuel, Sand, Lube,
            // MoveToReadyTrack."
            return new ServicingResult
            {
                Success = true,
                LocomotiveId = locomotiveId,
                StepsPerformed = steps,
                NowReadyForService = readyForService,
                Narrative = result.Success && !string.IsNullOrWhiteSpace(result.Response)
                    ? result.Response
                    : $"Serviced {locomotiveId}: {string.Join(", ", steps.Select(s => s.Task))}.",
                CreditsCharged = result.CreditsCharged,
                EstimatedMinutes = steps.Count * 10
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to service locomotive {Loco}", locomotiveId);
            return ServicingResult.Error($"Servicing failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs synchronously and wraps each outcome in a completed task.
    /// </summary>
    public Task<PowerConsistResult> BuildPowerConsistAsync(
        NpcPersona hostler,
        PowerConsistRequest request,
        EngineTerminalContext terminal,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A unit counts as ready if IsReadyForService is set, even when bad-ordered, or if it
            // is not bad-ordered, has a current inspection and has fuel and sand at least 50;
            // water matters only for steam, so a diesel at fuel 50, sand 80 and water 0 is ready.
            var readyUnits = terminal.Locomotives.Where(IsReady).ToList();

            // A UnitsRequired of zero passes this check and yields a successful result with an
            // empty consist.
            if (readyUnits.Count < request.UnitsRequired)
            {
                return Task.FromResult(PowerConsistResult.Shortfall(
                    $"Only {readyUnits.Count} ready unit(s) for {request.TrainSymbol}; {request.UnitsRequired} required."));
            }

            // Pick the freshest of the ready units (most fuel).
            var consist = readyUnits
                .OrderByDescending(l => l.FuelPercent)
                .Take(request.UnitsRequired)
                .ToList();

            // UnitsInOrder runs from most to least fuel, and OrderByDescending is stable, so ties
            // keep terminal order; with ready A 90%, B 60%, C 75% and two required, the consist is
            // A + C.
            var result = new PowerConsistResult
            {
                Success = true,
                ConsistBuilt = true,
                UnitsInOrder = consist.Select(l => l.LocomotiveId).ToList(),
                Narrative = $"Built power for {request.TrainSymbol}: {string.Join(" + ", consist.Select(l => l.LocomotiveId))}."
            };

            return Task.FromResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to build power consist for {Train}", request.TrainSymbol);
            return Task.FromResult(PowerConsistResult.Error($"Power consist failed: {ex.Message}"));
        }
    }

    /// <summary>
    /// With no try/catch here, any exception from the agent service reaches the caller.
    /// </summary>
    public async Task<NpcResponseResult> AcknowledgeInstructionAsync(
        NpcPersona hostler,
        string instruction,
        EngineTerminalContext terminal,
        CancellationToken cancellationToken = default)
    {
        var context = BuildNpcContext(hostler, terminal);

        var conversation = NpcSessionConversation.Create(
            hostler.OrganizationId, Guid.Empty, hostler.Id,
            null, terminal.GameTime, null, null);

        // The speaker tag tells the agent the words come from the foreman and not from the
        // hostler.
        return await _agentService.SendMessageAsync(
            hostler, conversation, $"[Engine house foreman]: {instruction}", context, cancellationToken);
    }

    /// <summary>
    /// Four tools are common to every era; the era branches below add the servicing equipment of
    /// that period.
    /// </summary>
    public IReadOnlyList<HostlerTool> GetAvailableTools(RailroadEra era)
    {
        var tools = new List<HostlerTool>
        {
            new() { Name = "FuelStand", Description = "Fuel diesel units at the fuel rack" },
            new() { Name = "SandTower", Description = "Refill traction sand" },
            new() { Name = "ReadyTrackBoard", Description = "Track which units are ready for service" },
            new() { Name = "PowerLineup", Description = "View outbound power assignments to stage" },
        };

        // Steam-era engine houses watered by a column and dumped ash on
        // the ash pit; the diesel era does neither and adds load testing.
        if (era is RailroadEra.Era1900sTo1910s or RailroadEra.Era1920sTo1930s)
        {
            // Both early eras get the full steam set: water, coal and ash pit.
            tools.Add(new() { Name = "WaterColumn", Description = "Take on water for steam locomotives" });
            tools.Add(new() { Name = "CoalingTower", Description = "Coal steam locomotives at the coaling tower" });
            tools.Add(new() { Name = "AshPit", Description = "Drop ashes and clean the firebox over the ash pit" });
        }
        else if (era == RailroadEra.Era1940sTo1950s)
        {
            // The mixed steam and diesel era keeps water for steam alongside a diesel fuel rack.
            tools.Add(new() { Name = "WaterColumn", Description = "Take on water for remaining steam power" });
            tools.Add(new() { Name = "DieselFuelRack", Description = "Fuel and lube diesel units" });
        }
        else
        {
            // Every era value not matched above, including any added later, falls here and gets
            // the diesel-only set.
            tools.Add(new() { Name = "DieselFuelRack", Description = "Fuel, lube, and check DEF on diesel units" });
            tools.Add(new() { Name = "LocomotiveLoadTest", Description = "Run a load-test on a unit before release" });
            tools.Add(new() { Name = "TerminalControlScreen", Description = "Computer terminal-management screen" });
        }

        return tools.AsReadOnly();
    }

    // ---- Helpers ----

    private static bool IsReady(TerminalLocomotive l) =>
        l.IsReadyForService ||
        (!l.BadOrdered && l.InspectionCurrent && l.FuelPercent >= FuelServiceThreshold &&
         l.SandPercent >= SandServiceThreshold &&
         (l.PowerType != LocomotivePowerType.Steam || l.WaterPercent >= WaterServiceThreshold));

    /// <summary>
    /// Steps come out in fixed order: fuel, sand, water, lube, inspection; each is independent, so
    /// several can apply.
    /// </summary>
    private static List<ServicingStep> DeriveServicingSteps(TerminalLocomotive unit)
    {
        var steps = new List<ServicingStep>();

        if (unit.FuelPercent < FuelServiceThreshold)
        {
            steps.Add(new ServicingStep { Task = ServicingTask.Fuel, Detail = $"Fuel from {unit.FuelPercent:F0}% to full" });
        }
        if (unit.SandPercent < SandServiceThreshold)
        {
            steps.Add(new ServicingStep { Task = ServicingTask.Sand, Detail = $"Sand from {unit.SandPercent:F0}% to full" });
        }
        // Water is planned only for steam power, matching IsReady, which ignores water for other
        // types.
        if (unit.PowerType == LocomotivePowerType.Steam && unit.WaterPercent < WaterServiceThreshold)
        {
            steps.Add(new ServicingStep { Task = ServicingTask.Water, Detail = $"Water from {unit.WaterPercent:F0}% to full" });
        }
        if (unit.LubeDue)
        {
            steps.Add(new ServicingStep { Task = ServicingTask.Lube, Detail = "Lube and oil round" });
        }
        if (!unit.InspectionCurrent)
        {
            steps.Add(new ServicingStep { Task = ServicingTask.SpotForInspection, Detail = "Spot for daily inspection" });
        }

        return steps;
    }

    private static NpcContext BuildNpcContext(NpcPersona hostler, EngineTerminalContext terminal)
    {
        // One line per unit, labelled BAD ORDER ahead of READY, so a bad-ordered unit flagged
        // ready still shows as bad order; null when the terminal has no units.
        var train = terminal.Locomotives.Any()
            ? string.Join("\n", terminal.Locomotives.Select(l =>
                $"  {l.LocomotiveId} ({l.Model}) @ {l.CurrentLocation}: fuel {l.FuelPercent:F0}%, sand {l.SandPercent:F0}%" +
                (l.BadOrdered ? " [BAD ORDER]" : IsReady(l) ? " [READY]" : "")))
            : null;

        var orders = terminal.OutboundAssignments.Any()
            ? string.Join("\n", terminal.OutboundAssignments.Select(a =>
                $"  {a.TrainSymbol}: {a.UnitsRequired} unit(s)" +
                (a.ScheduledDeparture.HasValue ? $", departs {a.ScheduledDeparture:HH:mm}" : "")))
            : null;

        var readyCount = terminal.Locomotives.Count(IsReady);
        var issues = new StringBuilder();
        // A target of zero or less turns the check off; target 4 with 2 ready gives "Ready track
        // short: 2/4 units ready."
        if (terminal.ReadyTrackTarget > 0 && readyCount < terminal.ReadyTrackTarget)
        {
            issues.AppendLine($"Ready track short: {readyCount}/{terminal.ReadyTrackTarget} units ready.");
        }

        // CurrentIssues is null rather than empty when there is no shortfall.
        return new NpcContext
        {
            GameTime = terminal.GameTime,
            Era = terminal.Era,
            Location = terminal.TerminalName,
            Weather = terminal.Weather,
            ActiveTrains = train,
            PendingOrders = orders,
            CurrentIssues = issues.Length > 0 ? issues.ToString() : null
        };
    }

    private static NpcSessionAssignment BuildAssignment(NpcPersona hostler, EngineTerminalContext terminal)
    {
        // The job id and name derive from the terminal name, with role TowerHostler and High
        // traffic fixed for every terminal.
        return NpcSessionAssignment.Create(
            hostler.OrganizationId, Guid.Empty,
            jobId: "HST-" + terminal.TerminalName,
            jobName: "Hostler - " + terminal.TerminalName,
            role: NpcRole.TowerHostler,
            trafficLevel: TrafficLevel.High,
            npcPersonaId: hostler.Id,
            location: terminal.TerminalName);
    }

    private static string BuildTerminalStatePrompt(EngineTerminalContext terminal, int readyCount)
    {
        var sb = new StringBuilder();
        sb.AppendLine("## Engine Terminal");
        sb.AppendLine($"Terminal: {terminal.TerminalName}");
        sb.AppendLine($"Units on hand: {terminal.Locomotives.Count}, Ready: {readyCount}");
        sb.AppendLine($"Ready-track target: {terminal.ReadyTrackTarget}");
        // The facilities line is left out when the terminal lists none.
        if (terminal.Facilities.Any())
        {
            sb.AppendLine($"Facilities: {string.Join(", ", terminal.Facilities)}");
        }

        return sb.ToString();
    }

    private static string BuildServicingPrompt(TerminalLocomotive unit, List<ServicingStep> steps)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Service {unit.LocomotiveId} ({unit.Model}). Planned steps:");
        foreach (var step in steps)
        {
            sb.AppendLine($"- {step.Task}: {step.Detail}");
        }

        // The two-sentence reply to this prompt becomes the servicing narrative.
        sb.AppendLine("Narrate working the servicing track in character, in two sentences.");
        return sb.ToString();
    }

    private static List<string> ParseActionsJson(string? actionsJson)
    {
        if (string.IsNullOrWhiteSpace(actionsJson))
            return new List<string>();

        try
        {
            // Any JSON value parses here; only an array is split, and malformed text raises
            // JsonException, handled below.
            var doc = JsonSerializer.Deserialize<JsonElement>(actionsJson);
            if (doc.ValueKind == JsonValueKind.Array)
            {
                // Non-string elements keep their JSON text through ToString and empty strings are
                // dropped, so ["Fuel 4401", 3, ""] gives "Fuel 4401" and "3".
                return doc.EnumerateArray()
                    .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
            }

            // An object or bare JSON value becomes a single action holding the whole raw text,
            // quotes included.
            return new List<string> { actionsJson };
        }
        catch (JsonException)
        {
            // Plain prose that is not JSON is kept whole as one action, not discarded.
            return new List<string> { actionsJson };
        }
    }

    private static List<HostlerAction> ParseHostlerActions(List<string> rawActions)
    {
        var actions = new List<HostlerAction>();
        // Priorities start at 1 and rise by one per action in agent order, so the first action
        // listed is the most urgent.
        var priority = 1;

        foreach (var raw in rawActions)
        {
            var lower = raw.ToLowerInvariant();
            // Arms are tested top to bottom and the first match wins: "spot the fuelled unit" is
            // Fuel, and "move power to ready" is Position, not BuildPower.
            var actionType = lower switch
            {
                var s when s.Contains("fuel") => "Fuel",
                var s when s.Contains("sand") => "Sand",
                var s when s.Contains("water") => "Water",
                var s when s.Contains("lube") || s.Contains("oil") => "Lube",
                var s when s.Contains("ready") || s.Contains("spot") || s.Contains("move") => "Position",
                var s when s.Contains("consist") || s.Contains("power") || s.Contains("build") => "BuildPower",
                _ => "General"
            };

            actions.Add(new HostlerAction
            {
                ActionType = actionType,
                Priority = priority++,
                Description = raw
            });
        }

        return actions;
    }
}
