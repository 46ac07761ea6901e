/*
 * Connects registered NPC personas in a simulation to the agent, memory and metering services, and
 * keeps per-NPC game state in process-local concurrent dictionaries. An NPC must first be added
 * with RegisterNpc, because every lookup reads _activeNpcs by a "simulationId_personaId" key and
 * treats a miss as "not found". Player messages go through a usage gate, then the context builder,
 * the conversation cache and memory, then the agent, with metering and a state update at the end.
 * Game events fan out to NPCs chosen by explicit IDs, roles or event relevance. Decisions and
 * handoff briefings reuse one session assignment per NPC key, and agent-returned action JSON is
 * parsed into typed actions.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// Bridges the NPC agent framework with the simulation game state.
/// Manages NPC lifecycle, event triggering, state tracking, and player interactions.
/// Uses in-memory storage for NPC state.
/// </summary>
public class NpcGameIntegrationService : INpcGameIntegrationService
{
    private readonly INpcAgentService _npcAgentService;
    private readonly INpcMemoryService _memoryService;
    private readonly INpcMeteringService _meteringService;
    private readonly ILogger<NpcGameIntegrationService> _logger;

    // In-memory NPC state cache (keyed by simulationId_npcPersonaId)
    private readonly ConcurrentDictionary<string, NpcGameState> _npcStates = new();
    /// <summary>
    /// Holds the persona for each registered NPC under the same key as _npcStates, and is filled
    /// only by RegisterNpc.
    /// </summary>
    private readonly ConcurrentDictionary<string, NpcPersona> _activeNpcs = new();
    /// <summary>
    /// Holds one assignment per simulation/NPC key, created lazily by whichever of
    /// RequestNpcDecisionAsync or RequestHandoffBriefingAsync runs first. The later method reuses
    /// it, so a handoff after a decision keeps the "AUTO" assignment and its location.
    /// </summary>
    private readonly ConcurrentDictionary<string, NpcSessionAssignment> _activeAssignments = new();
    /// <summary>
    /// Keyed by conversation ID alone, not by simulation, so a caller-supplied ConversationId
    /// resolves to the cached conversation whatever simulation or NPC it was created for.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, NpcSessionConversation> _conversations = new();

    public NpcGameIntegrationService(
        INpcAgentService npcAgentService,
        INpcMemoryService memoryService,
        INpcMeteringService meteringService,
        ILogger<NpcGameIntegrationService> logger)
    {
        _npcAgentService = npcAgentService;
        _memoryService = memoryService;
        _meteringService = meteringService;
        _logger = logger;
    }

    public async Task<NpcGameResponse> SendPlayerMessageAsync(
        NpcPlayerMessageRequest request, CancellationToken cancellationToken = default)
    {
        // A persona that was never passed to RegisterNpc returns a fixed message here, before any
        // gate check, agent call or charge.
        var npc = GetOrCreateNpc(request.SimulationId, request.NpcPersonaId);
        if (npc == null)
            return new NpcGameResponse { NpcPersonaId = request.NpcPersonaId, Message = "NPC agent not found in this simulation.", Timestamp = DateTime.UtcNow };

        // Gate check
        var gateResult = await _meteringService.CheckUsageAllowedAsync(
            request.OrganizationId, npc.Role, npc.ModelTier, cancellationToken);
        // When usage is denied, the denial reason is returned inside a bracketed system message,
        // and nothing is stored in memory or metered.
        if (!gateResult.Allowed)
            return new NpcGameResponse { NpcPersonaId = request.NpcPersonaId, NpcName = npc.Name, NpcRole = npc.Role,
                Message = $"[System: {gateResult.DenialReason}]", Timestamp = DateTime.UtcNow };

        // Build game context from simulation state
        var context = await BuildGameContextAsync(request.SimulationId, request.NpcPersonaId, cancellationToken);

        // Get or create conversation
        var conversationId = request.ConversationId ?? Guid.NewGuid();
        // A new conversation is created only when the ID is absent. Under a race,
        // ConcurrentDictionary may run the factory more than once but keeps a single stored value.
        // The stored conversation keeps the organization, player and role of the request that
        // created it.
        var conversation = _conversations.GetOrAdd(conversationId, _ =>
            NpcSessionConversation.Create(request.OrganizationId, request.SimulationId, request.NpcPersonaId,
                request.PlayerId, DateTime.UtcNow, $"PlayerChat:{npc.Role}"));

        // Store player message in memory
        await _memoryService.StoreMessageAsync(request.NpcPersonaId, conversationId,
            new NpcMemoryMessage { Role = "user", Content = request.Message, Timestamp = DateTime.UtcNow, EstimatedTokens = _npcAgentService.EstimateTokens(request.Message) },
            CancellationToken.None);

        // Call the NPC agent framework
        var result = await _npcAgentService.SendMessageAsync(npc, conversation, request.Message, context, cancellationToken);

        // Store NPC response in memory
        await _memoryService.StoreMessageAsync(request.NpcPersonaId, conversationId,
            new NpcMemoryMessage { Role = "assistant", Content = result.Response, Timestamp = DateTime.UtcNow, Sentiment = result.Sentiment, EstimatedTokens = _npcAgentService.EstimateTokens(result.Response) },
            CancellationToken.None);

        // Record metering + credits
        var creditCost = _meteringService.GetCreditCost(npc.Role);
        // Metering runs only after the agent call returns. If SendMessageAsync throws, the player
        // message is already in memory but no interaction or credits are recorded. Unlike the
        // memory writes above, which pass CancellationToken.None so a cancellation cannot abandon
        // them, this call honours the request's token.
        await _meteringService.RecordInteractionAsync(new NpcInteractionRecord
        {
            OrganizationId = request.OrganizationId, NpcPersonaId = request.NpcPersonaId,
            PlayerId = request.PlayerId, ConversationId = conversationId,
            Role = npc.Role, ModelTier = npc.ModelTier, ModelUsed = result.ModelUsed ?? string.Empty,
            InteractionType = "message", InputTokens = result.InputTokens, OutputTokens = result.OutputTokens,
            EstimatedCostUsd = result.EstimatedCostUsd, CreditsCharged = creditCost,
            ResponseTimeMs = result.ResponseTimeMs
        }, cancellationToken);

        // Update NPC state
        UpdateNpcState(request.SimulationId, npc, lastInteraction: DateTime.UtcNow);

        // Malformed or missing action JSON yields an empty list instead of failing the response.
        var actions = ParseActionsFromJson(result.TriggeredActions);
        return new NpcGameResponse
        {
            NpcPersonaId = request.NpcPersonaId, NpcName = npc.Name, NpcRole = npc.Role,
            Message = result.Response, Sentiment = result.Sentiment,
            Actions = actions, ConversationId = conversationId,
            TokensUsed = result.InputTokens + result.OutputTokens,
            CreditsCharged = creditCost, Timestamp = DateTime.UtcNow
        };
    }

    public async Task<List<NpcGameResponse>> TriggerGameEventAsync(
        NpcGameEvent gameEvent, CancellationToken cancellationToken = default)
    {
        // Responses are collected in target order, one per NPC whose call succeeded, so the list
        // can be shorter than the logged target count.
        var responses = new List<NpcGameResponse>();
        var targetNpcs = GetTargetNpcs(gameEvent);

        _logger.LogInformation("Game event {EventType} triggered in simulation {SimId}, targeting {Count} NPCs",
            gameEvent.EventType, gameEvent.SimulationId, targetNpcs.Count);

        // NPCs are processed one after another, and each waits for the previous agent call and
        // metering to finish.
        foreach (var npc in targetNpcs)
        {
            try
            {
                // The built context supplies era and task, and the event then overrides
                // CurrentIssues, e.g. "[TrainDelay] Eastbound held". The event location replaces
                // the context location only when it is non-null.
                var context = await BuildGameContextAsync(gameEvent.SimulationId, npc.Id, cancellationToken);
                // Override context with event data
                context = context with
                {
                    CurrentIssues = $"[{gameEvent.EventType}] {gameEvent.Description}",
                    Location = gameEvent.Location ?? context.Location
                };

                // Generate a contextual prompt based on event type
                var eventMessage = FormatEventMessage(gameEvent);

                // For decisions, create a temporary conversation context
                var conversation = NpcSessionConversation.Create(
                    gameEvent.OrganizationId, gameEvent.SimulationId, npc.Id, null, DateTime.UtcNow, $"GameEvent:{gameEvent.EventType}");

                // The conversation above is not cached in _conversations and no memory messages
                // are stored, so every event starts a fresh exchange for each NPC.
                var result = await _npcAgentService.SendMessageAsync(npc, conversation, eventMessage, context, cancellationToken);

                var creditCost = _meteringService.GetCreditCost(npc.Role);
                // Event interactions carry no PlayerId or ConversationId. InteractionType is built
                // from the enum name, e.g. "event_SignalFailure".
                await _meteringService.RecordInteractionAsync(new NpcInteractionRecord
                {
                    OrganizationId = gameEvent.OrganizationId, NpcPersonaId = npc.Id,
                    Role = npc.Role, ModelTier = npc.ModelTier, ModelUsed = result.ModelUsed ?? string.Empty,
                    InteractionType = $"event_{gameEvent.EventType}", InputTokens = result.InputTokens,
                    OutputTokens = result.OutputTokens, EstimatedCostUsd = result.EstimatedCostUsd,
                    CreditsCharged = creditCost, ResponseTimeMs = result.ResponseTimeMs
                }, cancellationToken);

                responses.Add(new NpcGameResponse
                {
                    NpcPersonaId = npc.Id, NpcName = npc.Name, NpcRole = npc.Role,
                    Message = result.Response, Sentiment = result.Sentiment,
                    Actions = ParseActionsFromJson(result.TriggeredActions),
                    TokensUsed = result.InputTokens + result.OutputTokens,
                    CreditsCharged = creditCost, Timestamp = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                // Any failure for one NPC, including in metering, is logged and skipped so the
                // remaining NPCs still receive the event.
                _logger.LogWarning(ex, "Error triggering event for NPC {NpcId} ({Role})", npc.Id, npc.Role);
            }
        }

        return responses;
    }

    public Task<List<NpcGameState>> GetActiveNpcsAsync(Guid simulationId, CancellationToken cancellationToken = default)
    {
        // Each key starts with the simulation Guid's fixed-length string form, and the trailing
        // underscore is part of the prefix. The returned list is a snapshot taken when the method
        // runs.
        var prefix = $"{simulationId}_";
        return Task.FromResult(_npcStates
            .Where(kvp => kvp.Key.StartsWith(prefix))
            .Select(kvp => kvp.Value)
            .ToList());
    }

    public Task<NpcGameState?> GetNpcStateAsync(Guid simulationId, Guid npcPersonaId, CancellationToken cancellationToken = default)
    {
        var key = $"{simulationId}_{npcPersonaId}";
        // Returns null for an NPC that was never registered in this simulation.
        _npcStates.TryGetValue(key, out var state);
        return Task.FromResult(state);
    }

    public async Task<NpcGameResponse> RequestNpcDecisionAsync(
        Guid simulationId, Guid npcPersonaId, NpcContext gameContext, CancellationToken cancellationToken = default)
    {
        var npc = GetOrCreateNpc(simulationId, npcPersonaId);
        if (npc == null)
            return new NpcGameResponse { NpcPersonaId = npcPersonaId, Message = "NPC agent not found.", Timestamp = DateTime.UtcNow };

        // The same key format as _npcStates, so decision and handoff share one assignment per NPC.
        var assignmentKey = $"{simulationId}_{npcPersonaId}";
        var assignment = _activeAssignments.GetOrAdd(assignmentKey, _ =>
            NpcSessionAssignment.Create(npc.OrganizationId, simulationId, "AUTO", "Autonomous Decision",
                npc.Role, TrafficLevel.Medium, npcPersonaId, gameContext.Location ?? "Operations Center"));

        // The caller's context is passed unchanged, and unlike player messages and events, no gate
        // check or metering happens on this path.
        var result = await _npcAgentService.MakeDecisionAsync(npc, assignment, gameContext, cancellationToken);

        return new NpcGameResponse
        {
            NpcPersonaId = npcPersonaId, NpcName = npc.Name, NpcRole = npc.Role,
            Message = result.Decision,
            Actions = ParseActionsFromJson(result.Actions),
            Timestamp = DateTime.UtcNow
        };
    }

    public async Task<NpcGameResponse> RequestHandoffBriefingAsync(
        Guid simulationId, Guid npcPersonaId, Guid playerId, CancellationToken cancellationToken = default)
    {
        var npc = GetOrCreateNpc(simulationId, npcPersonaId);
        if (npc == null)
            return new NpcGameResponse { NpcPersonaId = npcPersonaId, Message = "NPC agent not found.", Timestamp = DateTime.UtcNow };

        // The context is built before the assignment so its location can seed a newly created
        // handoff assignment.
        var context = await BuildGameContextAsync(simulationId, npcPersonaId, cancellationToken);
        var assignmentKey = $"{simulationId}_{npcPersonaId}";
        var assignment = _activeAssignments.GetOrAdd(assignmentKey, _ =>
            NpcSessionAssignment.Create(npc.OrganizationId, simulationId, "HANDOFF", "Player Handoff",
                npc.Role, TrafficLevel.Medium, npcPersonaId, context.Location ?? "Operations Center"));

        // IsPlayerControlled is set only after the briefing returns, so if the agent call throws,
        // the NPC stays under NPC control.
        var result = await _npcAgentService.GetHandoffBriefingAsync(npc, assignment, context, cancellationToken);

        // Mark NPC as player controlled
        UpdateNpcState(simulationId, npc, isPlayerControlled: true);

        return new NpcGameResponse
        {
            NpcPersonaId = npcPersonaId, NpcName = npc.Name, NpcRole = npc.Role,
            Message = result.Response, Timestamp = DateTime.UtcNow
        };
    }

    public Task<NpcContext> BuildGameContextAsync(
        Guid simulationId, Guid npcPersonaId, CancellationToken cancellationToken = default)
    {
        // The persona may be null here. Era then falls back to Modern, and location and task come
        // only from the cached state, if there is one.
        var npc = GetOrCreateNpc(simulationId, npcPersonaId);
        var stateKey = $"{simulationId}_{npcPersonaId}";
        _npcStates.TryGetValue(stateKey, out var state);

        // Completes synchronously. GameTime is the current UTC wall clock and Weather is always
        // "Clear".
        return Task.FromResult(new NpcContext
        {
            GameTime = DateTime.UtcNow,
            Era = npc?.Era ?? RailroadEra.Modern,
            Location = state?.Location ?? "Operations Center",
            Weather = "Clear",
            RoleSpecificContext = state?.CurrentTask
        });
    }

    /// <summary>
    /// Register a newly created NPC into the integration service.
    /// </summary>
    internal void RegisterNpc(Guid simulationId, NpcPersona npc, string location = "Operations Center")
    {
        // Registering again under the same key overwrites both the persona and its state, which
        // resets LastInteraction and IsPlayerControlled. Cached assignments and conversations are
        // left as they are.
        var key = $"{simulationId}_{npc.Id}";
        _activeNpcs[key] = npc;
        _npcStates[key] = new NpcGameState
        {
            NpcPersonaId = npc.Id, Name = npc.Name, Role = npc.Role,
            RoleTitle = GetRoleTitle(npc.Role), Mood = npc.Mood, SkillLevel = npc.SkillLevel,
            Location = location, IsAvailable = npc.IsAvailable, IsPlayerControlled = false
        };
    }

    // ==========================================
    // PRIVATE HELPERS
    // ==========================================

    private NpcPersona? GetOrCreateNpc(Guid simulationId, Guid npcPersonaId)
    {
        // Only looks up a registered persona and returns null on a miss. Nothing is created here.
        var key = $"{simulationId}_{npcPersonaId}";
        _activeNpcs.TryGetValue(key, out var npc);
        return npc;
    }

    private void UpdateNpcState(Guid simulationId, NpcPersona npc,
        DateTime? lastInteraction = null, bool? isPlayerControlled = null)
    {
        var key = $"{simulationId}_{npc.Id}";
        // Unregistered NPCs are ignored. Mood and availability are always refreshed from the
        // persona, while a null argument keeps the previous LastInteraction or IsPlayerControlled
        // value.
        if (_npcStates.TryGetValue(key, out var state))
        {
            _npcStates[key] = state with
            {
                Mood = npc.Mood,
                IsAvailable = npc.IsAvailable,
                LastInteraction = lastInteraction ?? state.LastInteraction,
                IsPlayerControlled = isPlayerControlled ?? state.IsPlayerControlled
            };
        }
    }

    /// <summary>
    /// Selection precedence is explicit IDs, then roles, then event relevance. An empty list counts
    /// as not specified, so a TargetNpcIds list with entries makes TargetRoles irrelevant.
    /// </summary>
    private List<NpcPersona> GetTargetNpcs(NpcGameEvent gameEvent)
    {
        var prefix = $"{gameEvent.SimulationId}_";
        var npcs = _activeNpcs
            .Where(kvp => kvp.Key.StartsWith(prefix))
            .Select(kvp => kvp.Value);

        // Filter by target IDs if specified
        if (gameEvent.TargetNpcIds is { Count: > 0 })
            return npcs.Where(n => gameEvent.TargetNpcIds.Contains(n.Id)).ToList();

        // Filter by target roles if specified
        if (gameEvent.TargetRoles is { Count: > 0 })
            return npcs.Where(n => gameEvent.TargetRoles.Contains(n.Role)).ToList();

        // Default: filter by event type relevance
        return npcs.Where(n => IsNpcRelevantForEvent(n.Role, gameEvent.EventType)).ToList();
    }

    /// <summary>
    /// Used only when an event names no targets. Event types without a case, and events whose roles
    /// list excludes every registered NPC, reach nobody. For example, TrainDelay reaches chief
    /// dispatchers, dispatchers and yardmasters, while EconomicShift reaches every role.
    /// </summary>
    private static bool IsNpcRelevantForEvent(NpcRole role, NpcGameEventType eventType) =>
        eventType switch
        {
            // Train events: dispatchers, yardmasters
            NpcGameEventType.TrainArrival or NpcGameEventType.TrainDeparture or NpcGameEventType.TrainDelay =>
                role is NpcRole.DispatcherChiefTrainDispatcher or NpcRole.DispatcherTrainDispatcher or NpcRole.YardmasterYardMaster,

            // Emergency: dispatchers, car inspectors, police
            NpcGameEventType.Emergency or NpcGameEventType.Hazmat =>
                role is NpcRole.DispatcherTrainDispatcher or NpcRole.MechanicCarman or NpcRole.PoliceRailroadPolice,

            // Equipment: mechanics
            NpcGameEventType.EquipmentFailure =>
                role is NpcRole.MechanicCarman or NpcRole.MechanicLocomotiveMechanic,

            // Signal: dispatch, signal maintainers, tower operators
            NpcGameEventType.SignalFailure =>
                role is NpcRole.DispatcherTrainDispatcher or NpcRole.MaintainerSignalMaintainer or NpcRole.SignalerTowerOperator,

            // Track: dispatch, MOW foremen
            NpcGameEventType.TrackBlockage =>
                role is NpcRole.DispatcherTrainDispatcher or NpcRole.ForemanMOWForeman,

            // Car defects: car inspectors
            NpcGameEventType.CarDefect =>
                role is NpcRole.MechanicCarman,

            // Train crews: engineers, conductors
            NpcGameEventType.FoggedInTrain or NpcGameEventType.ShiftChange =>
                role is NpcRole.EngineerLocomotiveEngineer or NpcRole.ConductorTrainman or NpcRole.EngineerFreightLocalConductor,

            // Switching: yardmasters, local freight conductors
            NpcGameEventType.SwitchingOperation =>
                role is NpcRole.YardmasterYardMaster or NpcRole.EngineerFreightLocalConductor,

            // Yard congestion: dispatchers, yardmasters
            NpcGameEventType.YardCongestion =>
                role is NpcRole.DispatcherTrainDispatcher or NpcRole.YardmasterYardMaster,

            // Staffing: yardmasters
            NpcGameEventType.StaffingShortage =>
                role is NpcRole.YardmasterYardMaster or NpcRole.OperatorTraincontrol,

            // Weather and economic shifts: all roles
            NpcGameEventType.WeatherChange or NpcGameEventType.EconomicShift => true,

            _ => false
        };

    /// <summary>
    /// The suffix is added whenever Location is non-null, so an empty location still yields " at ".
    /// For example, TrainDelay at "Yard 3" with description "Held 20 min" becomes "Train delay
    /// reported at Yard 3. Held 20 min". WeatherChange and ShiftChange ignore location, and types
    /// without a case, such as SwitchingOperation, use the description alone.
    /// </summary>
    private static string FormatEventMessage(NpcGameEvent gameEvent)
    {
        var location = gameEvent.Location != null ? $" at {gameEvent.Location}" : string.Empty;

        return gameEvent.EventType switch
        {
            NpcGameEventType.TrainArrival => $"Train arriving{location}. {gameEvent.Description}",
            NpcGameEventType.TrainDeparture => $"Train departing{location}. {gameEvent.Description}",
            NpcGameEventType.TrainDelay => $"Train delay reported{location}. {gameEvent.Description}",
            NpcGameEventType.Emergency => $"EMERGENCY{location}: {gameEvent.Description}",
            NpcGameEventType.WeatherChange => $"Weather update: {gameEvent.Description}",
            NpcGameEventType.TrackBlockage => $"Track blockage{location}. {gameEvent.Description}",
            NpcGameEventType.EquipmentFailure => $"Equipment failure{location}. {gameEvent.Description}",
            NpcGameEventType.SignalFailure => $"Signal failure{location}. {gameEvent.Description}",
            NpcGameEventType.CarDefect => $"Car defect detected{location}. {gameEvent.Description}",
            NpcGameEventType.Hazmat => $"HAZMAT INCIDENT{location}: {gameEvent.Description}",
            NpcGameEventType.ShiftChange => $"Shift change in progress. {gameEvent.Description}",
            NpcGameEventType.YardCongestion => $"Yard congestion{location}. {gameEvent.Description}",
            _ => gameEvent.Description
        };
    }

    /// <summary>
    /// Expects a JSON array of objects. Null, blank or the literal "null" gives an empty list.
    /// </summary>
    private static List<NpcGameAction> ParseActionsFromJson(string? actionsJson)
    {
        if (string.IsNullOrWhiteSpace(actionsJson)) return new List<NpcGameAction>();

        try
        {
            var rawActions = JsonSerializer.Deserialize<List<JsonElement>>(actionsJson);
            if (rawActions == null) return new List<NpcGameAction>();

            // Missing fields default to "unknown", an empty description, and priority 3 when
            // "priority" is absent or not a number. For example, [{"type":"hold","priority":1}]
            // gives ActionType "hold", Description "" and Priority 1.
            return rawActions.Select(a => new NpcGameAction
            {
                ActionType = a.TryGetProperty("type", out var t) ? t.GetString() ?? "unknown" : "unknown",
                Description = a.TryGetProperty("description", out var d) ? d.GetString() ?? string.Empty : string.Empty,
                Priority = a.TryGetProperty("priority", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 3
            }).ToList();
        }
        catch
        {
            // Any exception discards every action, not just the bad one. Causes include invalid
            // JSON, a top-level non-array, an element that is not an object, a non-string "type",
            // or a priority such as 2.5 that GetInt32 cannot read.
            return new List<NpcGameAction>();
        }
    }

    /// <summary>
    /// Feeds RoleTitle in RegisterNpc. Roles without a case, such as OperatorTraincontrol, fall
    /// back to the enum member name.
    /// </summary>
    private static string GetRoleTitle(NpcRole role) => role switch
    {
        NpcRole.DispatcherChiefTrainDispatcher => "Chief Train Dispatcher",
        NpcRole.DispatcherTrainDispatcher => "Train Dispatcher",
        NpcRole.YardmasterYardMaster => "Yardmaster",
        NpcRole.EngineerLocomotiveEngineer => "Locomotive Engineer",
        NpcRole.ConductorTrainman => "Train Conductor",
        NpcRole.EngineerFreightLocalConductor => "Local Freight Conductor",
        NpcRole.MechanicCarman => "Car Inspector",
        NpcRole.MechanicLocomotiveMechanic => "Locomotive Mechanic",
        NpcRole.PoliceRailroadPolice => "Railroad Police",
        NpcRole.MaintainerSignalMaintainer => "Signal Maintainer",
        NpcRole.SignalerTowerOperator => "Tower Operator",
        NpcRole.BrakemanRailroadBrakeman => "Brakeman",
        NpcRole.ForemanMOWForeman => "MOW Foreman",
        _ => role.ToString()
    };
}
