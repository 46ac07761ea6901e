/*
 * Runs an AI-driven tower operator against an interlocking plant snapshot: it turns the plant into
 * prompt context, sends it to the agent service, and converts the replies into result objects.
 * EvaluatePlantAsync asks the agent for one decision and maps the returned actions text into
 * ordered TowerActions. SetRouteAsync decides route conflicts itself before contacting the agent,
 * and uses the agent only for the in-character explanation. RecordOsReportAsync and
 * GetAvailableTools make no agent call. The class keeps no state between calls beyond its injected
 * services.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using System.Text;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// Service for Tower Operators — interlocking operators who manage signals and switches.
/// They make routing decisions and control train movements in their block.
/// </summary>
public class TowerOperatorNpcService : ITowerOperatorNpcService
{
    /// <summary>
    /// Every agent request made by this class, whether a decision or a conversational message, goes
    /// through this service.
    /// </summary>
    private readonly INpcAgentService _agentService;
    private readonly NpcPromptBuilder _promptBuilder;
    private readonly ILogger<TowerOperatorNpcService> _logger;

    public TowerOperatorNpcService(
        INpcAgentService agentService,
        NpcPromptBuilder promptBuilder,
        ILogger<TowerOperatorNpcService> logger)
    {
        _agentService = agentService;
        _promptBuilder = promptBuilder;
        _logger = logger;
    }

    public async Task<TowerDecisionResult> EvaluatePlantAsync(
        NpcPersona towerOperator,
        InterlockingContext plant,
        CancellationToken cancellationToken = default)
    {
        // Started before the context is built, so ResponseTimeMs covers prompt building, the agent
        // call and action parsing; the error paths return without reporting a time.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var npcContext = BuildNpcContext(towerOperator, plant);
            var assignment = BuildAssignment(towerOperator, plant);
            // BuildNpcContext leaves RoleSpecificContext unset, so the plant summary is attached
            // here with a copy; CoordinateWithDispatcherAsync does the same, but SetRouteAsync
            // does not.
            npcContext = npcContext with { RoleSpecificContext = BuildPlantStatePrompt(plant) };

            var decisionResult = await _agentService.MakeDecisionAsync(
                towerOperator, assignment, npcContext, cancellationToken);

            // A failed decision is returned as an error result rather than thrown; when the agent
            // gives no message, the fixed fallback text is used.
            if (!decisionResult.Success)
            {
                return TowerDecisionResult.Error(decisionResult.ErrorMessage ?? "Plant evaluation failed");
            }

            // Two stages: the raw actions string becomes a list of strings, and those become typed
            // actions numbered in reply order.
            var towerActions = ParseTowerActions(
                ParseActionsJson(decisionResult.Actions), plant);

            sw.Stop();
            return new TowerDecisionResult
            {
                Success = true,
                Summary = decisionResult.Decision,
                Actions = towerActions,
                CreditsCharged = decisionResult.CreditsCharged,
                ModelUsed = decisionResult.ModelUsed,
                ResponseTimeMs = (int)sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            // Catching Exception also catches an OperationCanceledException, so a cancelled call
            // surfaces as an error result and not as an exception.
            _logger.LogError(ex, "Failed to evaluate plant for tower operator {Id}", towerOperator.Id);
            return TowerDecisionResult.Error("Plant evaluation failed: " + ex.Message);
        }
    }

    public async Task<TowerRouteSetResult> SetRouteAsync(
        NpcPersona towerOperator,
        RouteRequest request,
        InterlockingContext plant,
        CancellationToken cancellationToken = default)
    {
        // A locked route blocks the request when the two share an endpoint in either direction, or
        // when the locked route's ConflictsWith contains either endpoint. For example, a locked
        // A→B refuses a request for B→C because its ToPoint equals the request's FromPoint. Only
        // the first match is reported, and endpoints are compared with ==, unlike the
        // case-insensitive lever match further down.
        try
        {
            // Check for conflicts with locked routes
            var conflictingRoute = plant.LockedRoutes.FirstOrDefault(r =>
                r.FromPoint == request.FromPoint ||
                r.ToPoint == request.ToPoint ||
                r.FromPoint == request.ToPoint ||
                r.ToPoint == request.FromPoint ||
                r.ConflictsWith.Contains(request.FromPoint) ||
                r.ConflictsWith.Contains(request.ToPoint));

            // The id depends only on the endpoints: From "A", To "B" gives "RT-A-B" for any
            // movement, and the same id appears in both the refusal and the success result.
            var routeId = $"RT-{request.FromPoint}-{request.ToPoint}";

            if (conflictingRoute != null)
            {
                _logger.LogInformation(
                    "Route {Route} for {Movement} refused — conflicts with locked route {Conflict}",
                    routeId, request.MovementSymbol, conflictingRoute.RouteId);
                // A refusal returns before any agent call, so no credits are charged and no lever
                // list is produced.
                return TowerRouteSetResult.Conflict(
                    routeId,
                    conflictingRoute.RouteId,
                    $"Cannot line {request.FromPoint}→{request.ToPoint}: conflicts with locked route {conflictingRoute.RouteId} ({conflictingRoute.FromPoint}→{conflictingRoute.ToPoint}). Signal held at Stop.");
            }

            // Build context and ask the tower operator to describe the lever sequence
            var npcContext = BuildNpcContext(towerOperator, plant);
            // The prompt tells the agent that the route is already verified clear, so it must only
            // be built after the conflict check above has passed.
            var routePrompt = BuildRouteSetPrompt(request, plant);

            // Each call creates a new conversation object with Guid.Empty as the session id and no
            // player.
            var conversation = NpcSessionConversation.Create(
                organizationId: towerOperator.OrganizationId,
                opsSessionId: Guid.Empty,
                playerId: null,
                npcPersonaId: towerOperator.Id,
                gameTime: plant.GameTime);

            // If this call throws, the catch below turns a route that passed the conflict check
            // into an error result.
            var npcResult = await _agentService.SendMessageAsync(
                towerOperator, conversation, routePrompt, npcContext, cancellationToken);

            // Derive the levers thrown for the route: those controlling either end of the route
            var leversThrown = plant.Levers
                .Where(l =>
                    (l.Controls?.Contains(request.FromPoint, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (l.Controls?.Contains(request.ToPoint, StringComparison.OrdinalIgnoreCase) ?? false))
                .Select(l => l.LeverNumber)
                .ToList();

            // Once no conflict is found, the route is reported as cleared with a Clear aspect even
            // if the agent call failed; the agent's result then only decides Reasoning and
            // CreditsCharged. LeversThrown holds each lever whose Controls text contains either
            // endpoint as a case-insensitive substring; levers with null Controls are skipped.
            return new TowerRouteSetResult
            {
                Success = true,
                RouteCleared = true,
                ConflictDetected = false,
                RouteId = routeId,
                SignalAspectGiven = PlantSignalAspect.Clear,
                LeversThrown = leversThrown,
                Reasoning = npcResult.Success && !string.IsNullOrWhiteSpace(npcResult.Response)
                    ? npcResult.Response
                    : $"Lined route {request.FromPoint}→{request.ToPoint} for {request.MovementSymbol}; no conflicts.",
                CreditsCharged = npcResult.CreditsCharged
            };
        }
        catch (Exception ex)
        {
            // Only exceptions reach this path; a refused route is a normal Conflict result and is
            // logged at information level above.
            _logger.LogError(ex, "Failed to set route for {Movement}", request.MovementSymbol);
            return TowerRouteSetResult.Error("Route setting failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Completes synchronously with Task.FromResult: no agent is consulted and the cancellation
    /// token is not used.
    /// </summary>
    public Task<TrainRegisterResult> RecordOsReportAsync(
        NpcPersona towerOperator,
        OsReportRequest report,
        InterlockingContext plant,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // An OS report requires a movement symbol
            if (string.IsNullOrWhiteSpace(report.MovementSymbol))
            {
                // Whitespace-only symbols are rejected as well as null or empty ones.
                return Task.FromResult(TrainRegisterResult.Error("OS report requires a movement symbol"));
            }

            // Build a register entry id from the tower, passing time and movement.
            var registerEntryId = $"OS-{plant.TowerName}-{report.PassedAt:HHmmss}-{report.MovementSymbol}";

            // With tower "North", a passing time of 14:05:09 and symbol "X1", the id is
            // "OS-North-140509-X1". Only the time of day is included, so the same tower, second
            // and symbol give the same id again.
            return Task.FromResult(new TrainRegisterResult
            {
                Success = true,
                RegisterEntryId = registerEntryId,
                MovementSymbol = report.MovementSymbol,
                RecordedAt = report.PassedAt
            });
        }
        catch (Exception ex)
        {
            // The id interpolation above is the main step that could throw, for example when
            // TowerName is formatted from a null plant.
            _logger.LogError(ex, "Failed to record OS report for {Movement}", report.MovementSymbol);
            return Task.FromResult(TrainRegisterResult.Error("OS report failed: " + ex.Message));
        }
    }

    /// <summary>
    /// Relays a free-form message to the agent with the plant summary attached. It has no
    /// try/catch, so unlike the other public methods, failures propagate to the caller.
    /// </summary>
    public async Task<NpcResponseResult> CoordinateWithDispatcherAsync(
        NpcPersona towerOperator,
        string message,
        InterlockingContext plant,
        CancellationToken cancellationToken = default)
    {
        var npcContext = BuildNpcContext(towerOperator, plant);
        npcContext = npcContext with { RoleSpecificContext = BuildPlantStatePrompt(plant) };

        var conversation = NpcSessionConversation.Create(
            organizationId: towerOperator.OrganizationId,
            opsSessionId: Guid.Empty,
            playerId: null,
            npcPersonaId: towerOperator.Id,
            gameTime: plant.GameTime);

        return await _agentService.SendMessageAsync(
            towerOperator, conversation, message, npcContext, cancellationToken);
    }

    /// <summary>
    /// The four base tools are always included, and the era adds three more, so the list always has
    /// seven entries. Classic and GoldenAge get mechanical levers and telegraph, ModernAge gets
    /// electro-pneumatic levers and telephone, and every other era falls through to the CTC console
    /// and radio.
    /// </summary>
    public IReadOnlyList<TowerTool> GetAvailableTools(RailroadEra era)
    {
        var tools = new List<TowerTool>
        {
            new()
            {
                Name = "InterlockingMachine",
                Description = "Operate the interlocking machine to line and lock routes"
            },
            new()
            {
                Name = "ModelBoard",
                Description = "View track occupancy and signal status on the model board"
            },
            new()
            {
                Name = "TrainRegister",
                Description = "Record OS reports and maintain the train register"
            },
            new()
            {
                Name = "ConflictCheck",
                Description = "Verify a route does not conflict with locked routes"
            }
        };

        // Era-gated tools
        if (era is RailroadEra.Classic or RailroadEra.GoldenAge)
        {
            tools.Add(new TowerTool
            {
                Name = "ArmstrongLevers",
                Description = "Throw mechanical (Armstrong) levers by hand"
            });
            tools.Add(new TowerTool
            {
                Name = "Telegraph",
                Description = "Telegraph the dispatcher and adjacent towers"
            });
            tools.Add(new TowerTool
            {
                Name = "TrainOrderSignal",
                Description = "Display the train-order board for a stop"
            });
        }
        else if (era == RailroadEra.ModernAge)
        {
            tools.Add(new TowerTool
            {
                Name = "ElectroPneumaticLevers",
                Description = "Operate the electro-pneumatic / US&S machine"
            });
            tools.Add(new TowerTool
            {
                Name = "Telephone",
                Description = "Phone the dispatcher and adjacent towers"
            });
            tools.Add(new TowerTool
            {
                Name = "EntranceExitPanel",
                Description = "Use the entrance-exit (NX) route panel"
            });
        }
        else
        {
            tools.Add(new TowerTool
            {
                Name = "CtcConsole",
                Description = "Operate the CTC route console (where the tower survives)"
            });
            tools.Add(new TowerTool
            {
                Name = "Radio",
                Description = "Radio the dispatcher and train crews"
            });
            tools.Add(new TowerTool
            {
                Name = "EntranceExitPanel",
                Description = "Use the entrance-exit (NX) route panel"
            });
        }

        // A new list is built on each call, and wrapping it read-only stops callers from adding to
        // it.
        return tools.AsReadOnly();
    }

    // ===== Private Helpers =====

    private static NpcContext BuildNpcContext(NpcPersona op, InterlockingContext plant)
    {
        // Null rather than an empty string when there are no movements. Each line reads like "  X1
        // (Freight) from East, route A→B, 5 min out [HOLDING]".
        var activeTrains = plant.Movements.Any()
            ? string.Join("\n", plant.Movements.Select(m =>
                $"  {m.Symbol} ({m.Class}) from {m.ApproachingFrom}, route {m.RequestedRoute}, {m.MinutesToPlant} min out" +
                (m.IsHolding ? " [HOLDING]" : "")))
            : null;

        // The PendingOrders slot is filled with the locked routes, and ForMovement is appended in
        // brackets only when it is non-empty.
        var pendingOrders = plant.LockedRoutes.Any()
            ? string.Join("\n", plant.LockedRoutes.Select(r =>
                $"  {r.RouteId}: {r.FromPoint}→{r.ToPoint}" +
                (!string.IsNullOrEmpty(r.ForMovement) ? " [" + r.ForMovement + "]" : "")))
            : null;

        // Holding movements are the only source of CurrentIssues, which stays null when the count
        // is zero.
        var holdingCount = plant.Movements.Count(m => m.IsHolding);
        var currentIssues = new StringBuilder();
        if (holdingCount > 0)
        {
            currentIssues.AppendLine($"{holdingCount} movement(s) holding for a route");
        }

        return new NpcContext
        {
            GameTime = plant.GameTime,
            Era = plant.Era,
            Location = plant.TowerName + " (" + plant.PlantName + ")",
            Weather = plant.Weather,
            ActiveTrains = activeTrains,
            PendingOrders = pendingOrders,
            CurrentIssues = currentIssues.Length > 0 ? currentIssues.ToString() : null
        };
    }

    /// <summary>
    /// The job id and name are derived from the tower name. The traffic level is fixed at Normal
    /// and the session id is Guid.Empty, matching the conversations created elsewhere in this
    /// class.
    /// </summary>
    private static NpcSessionAssignment BuildAssignment(NpcPersona op, InterlockingContext plant)
    {
        return NpcSessionAssignment.Create(
            organizationId: op.OrganizationId,
            opsSessionId: Guid.Empty,
            jobId: "TWR-" + plant.TowerName,
            jobName: "Tower Operator - " + plant.TowerName,
            role: NpcRole.TowerOperator,
            trafficLevel: TrafficLevel.Normal,
            npcPersonaId: op.Id,
            location: plant.TowerName);
    }

    /// <summary>
    /// Gives counts for levers, signals and locked routes; the per-route list is added only when at
    /// least one route is locked.
    /// </summary>
    private static string BuildPlantStatePrompt(InterlockingContext plant)
    {
        var builder = new StringBuilder();
        builder.AppendLine("## Interlocking Plant");
        builder.AppendLine($"Tower: {plant.TowerName} — Plant: {plant.PlantName}");
        builder.AppendLine($"Levers: {plant.Levers.Count}, Signals: {plant.Signals.Count}");
        builder.AppendLine($"Routes currently locked: {plant.LockedRoutes.Count}");

        if (plant.LockedRoutes.Any())
        {
            builder.AppendLine();
            builder.AppendLine("## Locked Routes");
            foreach (var r in plant.LockedRoutes)
            {
                builder.AppendLine($"- {r.RouteId}: {r.FromPoint}→{r.ToPoint}");
            }
        }

        return builder.ToString();
    }

    private static string BuildRouteSetPrompt(RouteRequest request, InterlockingContext plant)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Line up route {request.FromPoint}→{request.ToPoint} for {request.MovementSymbol}.");
        // The two-sentence reply is used verbatim as Reasoning in SetRouteAsync when it is
        // non-blank.
        sb.AppendLine("The route has been verified clear of conflicts. Describe the lever sequence and confirm the signal you are clearing, in character, in two sentences.");
        return sb.ToString();
    }

    private static List<string> ParseActionsJson(string? actionsJson)
    {
        if (string.IsNullOrWhiteSpace(actionsJson))
        {
            return new List<string>();
        }

        try
        {
            // Try parsing as JSON array
            var parsed = JsonSerializer.Deserialize<JsonElement>(actionsJson);
            if (parsed.ValueKind == JsonValueKind.Array)
            {
                return parsed.EnumerateArray()
                    .Select(e => e.ValueKind == JsonValueKind.String
                        ? e.GetString() ?? ""
                        : e.ToString())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
            }
            return new List<string> { actionsJson };
        }
        catch (JsonException)
        {
            // If not valid JSON, treat the whole string as a single action
            return new List<string> { actionsJson };
        }
    }

    /// <summary>
    /// The plant parameter is not read; the classification depends only on the action text.
    /// </summary>
    private static List<TowerAction> ParseTowerActions(List<string> rawActions, InterlockingContext plant)
    {
        var actions = new List<TowerAction>();
        // Numbering starts at 1 and rises for every action, including General ones, so priority
        // reflects the agent's order and not the action type.
        var priority = 1;

        foreach (var raw in rawActions)
        {
            // The first matching arm wins, and all tests are lowercase substring checks. Because
            // "route" is tested first, "release route 4" becomes SetRoute rather than
            // ReleaseRoute, and text containing "hold" together with "line" becomes SetRoute too.
            var actionType = raw.ToLowerInvariant() switch
            {
                var s when s.Contains("line") || s.Contains("set route") || s.Contains("route") => "SetRoute",
                var s when s.Contains("hold") => "HoldMovement",
                var s when s.Contains("release") || s.Contains("unlock") => "ReleaseRoute",
                var s when s.Contains("os") || s.Contains("register") => "OsReport",
                var s when s.Contains("signal") || s.Contains("clear") => "ClearSignal",
                _ => "General"
            };

            actions.Add(new TowerAction
            {
                ActionType = actionType,
                Priority = priority++,
                Description = raw
            });
        }

        return actions;
    }
}
