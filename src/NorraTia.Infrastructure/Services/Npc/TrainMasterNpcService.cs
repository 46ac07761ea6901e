/*
 * Turns a division's operating snapshot (crew board, train lineup, active delays and
 * hours-of-service limits) into train master results for a calling layer. Crew-call legality,
 * lineup order, delay disposition and the era tool list are decided here by fixed rules, and the
 * agent service is asked only for an in-character narrative. Division evaluation and free-form
 * messages hand the whole decision to the agent. BuildNpcContext builds the context for every
 * agent call, and evaluation and messaging also attach the division-state summary. Each public
 * method except HandleMessageAsync catches exceptions, logs them and returns an Error result
 * instead of throwing.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// Drives the Train Master NPC agent through the generic division
/// operating context (crew board, lineup, delay log).
/// </summary>
public class TrainMasterNpcService : ITrainMasterNpcService
{
    private readonly INpcAgentService _agentService;
    private readonly NpcPromptBuilder _promptBuilder;
    private readonly ILogger<TrainMasterNpcService> _logger;

    public TrainMasterNpcService(
        INpcAgentService agentService,
        NpcPromptBuilder promptBuilder,
        ILogger<TrainMasterNpcService> logger)
    {
        _agentService = agentService;
        _promptBuilder = promptBuilder;
        _logger = logger;
    }

    /// <summary>
    /// Builds the context and a synthetic assignment, asks the agent for a decision, then turns its
    /// actions payload into classified, numbered TrainMasterAction entries.
    /// </summary>
    public async Task<TrainMasterDecisionResult> EvaluateDivisionAsync(
        NpcPersona trainMaster, DivisionOperatingContext division,
        CancellationToken cancellationToken = default)
    {
        // Times the whole evaluation, including the agent round trip; error results built below
        // carry no response time.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var npcContext = BuildNpcContext(trainMaster, division);
            var assignment = BuildAssignment(trainMaster, division);
            // Non-destructive copy that adds the division summary to the shared context, so the
            // agent sees both the detailed lists and the headline counts.
            npcContext = npcContext with { RoleSpecificContext = BuildDivisionStatePrompt(division) };

            var decisionResult = await _agentService.MakeDecisionAsync(
                trainMaster, assignment, npcContext, cancellationToken);
            if (!decisionResult.Success)
            {
                return TrainMasterDecisionResult.Error(
                    decisionResult.ErrorMessage ?? "Division evaluation failed");
            }

            // Two stages: the raw payload becomes a list of strings, then each string is
            // classified by keywords and given a priority.
            var actions = ParseActions(ParseActionsJson(decisionResult.Actions));

            sw.Stop();
            return new TrainMasterDecisionResult
            {
                Success = true,
                Summary = decisionResult.Decision,
                Actions = actions,
                CreditsCharged = decisionResult.CreditsCharged,
                ModelUsed = decisionResult.ModelUsed,
                ResponseTimeMs = (int)sw.ElapsedMilliseconds,
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to evaluate division for train master {Id}",
                trainMaster.Id);
            return TrainMasterDecisionResult.Error("Division evaluation failed: " + ex.Message);
        }
    }

    public async Task<CrewCallResult> CallCrewAsync(
        NpcPersona trainMaster, CrewCallRequest request,
        DivisionOperatingContext division, CancellationToken cancellationToken = default)
    {
        try
        {
            // Checks run in a fixed order: the crew must be on the board, then marked up, then
            // rested, then under the on-duty limit. Only the first failure is reported.
            var crew = division.Crews.FirstOrDefault(c => c.CrewId == request.CrewId);
            if (crew is null)
            {
                return CrewCallResult.Error(
                    $"Crew {request.CrewId} is not on this division's board");
            }
            if (!crew.IsMarkedUp)
            {
                return CrewCallResult.Refused(request.CrewId,
                    $"Crew {crew.Name} is marked off the board and cannot be called.");
            }
            // Example: with MinRestHours 10, a crew rested 8.5h is refused with "only 8.5h rest;
            // 10h minimum", and the agent is never called.
            if (crew.HoursRestedSinceLastTie < division.MinRestHours)
            {
                return CrewCallResult.Refused(request.CrewId,
                    $"Crew {crew.Name} has only {crew.HoursRestedSinceLastTie:F1}h rest; " +
                    $"{division.MinRestHours}h minimum required by hours-of-service.");
            }
            // Uses >= so a crew that would start exactly at the limit is refused. With
            // MaxOnDutyHours 12, a value of 12 is refused and 11.9 passes.
            if (crew.HoursOnDutyIfCalledNow >= division.MaxOnDutyHours)
            {
                return CrewCallResult.Refused(request.CrewId,
                    $"Crew {crew.Name} would start already at/over the {division.MaxOnDutyHours}h on-duty limit.");
            }

            var npcContext = BuildNpcContext(trainMaster, division);
            var prompt = $"Call crew {crew.Name} for {request.TrainSymbol}, on duty " +
                         $"{request.OnDutyTime:HH:mm}. They have {crew.HoursRestedSinceLastTie:F1}h rest. " +
                         "Confirm the call in character in one sentence.";
            // A fresh conversation with an empty session id is created for each call, so no
            // earlier exchange is carried into this prompt.
            var conversation = NpcSessionConversation.Create(
                trainMaster.OrganizationId, Guid.Empty, trainMaster.Id,
                null, division.GameTime);

            var response = await _agentService.SendMessageAsync(
                trainMaster, conversation, prompt, npcContext, cancellationToken);

            // The call counts as made once the legality checks pass. An agent failure or blank
            // reply only swaps the narrative for a plain fallback sentence.
            return new CrewCallResult
            {
                Success = true,
                CrewCalled = true,
                CrewId = request.CrewId,
                Narrative = (response.Success && !string.IsNullOrWhiteSpace(response.Response))
                    ? response.Response
                    : $"Called {crew.Name} for {request.TrainSymbol}.",
                CreditsCharged = response.CreditsCharged,
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to call crew {Crew}", request.CrewId);
            return CrewCallResult.Error("Crew call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs synchronously and makes no agent call; the result is wrapped in a completed task.
    /// </summary>
    public Task<TrainLineupResult> BuildLineupAsync(
        NpcPersona trainMaster, DivisionOperatingContext division,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Drops Cancelled and OnTime trains, orders by priority, then by scheduled departure,
            // with missing departures last via MaxValue. Sequence numbers are 1-based after
            // ordering. Example: priorities 2, 1, 1 (one of the priority-1 trains has no departure
            // time) come out as the timed priority-1 train, then the untimed one, then priority 2.
            var entries = division.Lineup
                .Where(t => t.Status != LineupTrainStatus.Cancelled
                            && t.Status != LineupTrainStatus.OnTime)
                .OrderBy(t => t.Priority).ThenBy(t => t.ScheduledDeparture ?? DateTime.MaxValue)
                .Select((t, i) => new LineupEntry
                {
                    Sequence = i + 1,
                    Symbol = t.Symbol,
                    Priority = t.Priority,
                    ReadinessNote = BuildReadinessNote(t),
                })
                .ToList();

            // These counts scan the whole lineup, not the filtered entries, and include only
            // Scheduled or Diverted trains. They can therefore differ from the readiness notes
            // shown in the entries.
            var needCrew = division.Lineup.Count(t => !t.CrewAssigned
                && t.Status is LineupTrainStatus.Scheduled or LineupTrainStatus.Diverted);
            var needPower = division.Lineup.Count(t => !t.PowerAssigned
                && t.Status is LineupTrainStatus.Scheduled or LineupTrainStatus.Diverted);

            return Task.FromResult(new TrainLineupResult
            {
                Success = true,
                OrderedLineup = entries,
                TrainsNeedingCrew = needCrew,
                TrainsNeedingPower = needPower,
                Narrative = $"Lined up {entries.Count} train(s); {needCrew} need crew, {needPower} need power.",
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to build lineup for division {Division}", division.DivisionName);
            return Task.FromResult(TrainLineupResult.Error("Lineup failed: " + ex.Message));
        }
    }

    public async Task<DelayManagementResult> ManageDelayAsync(
        NpcPersona trainMaster, DelayReport delay,
        DivisionOperatingContext division, CancellationToken cancellationToken = default)
    {
        try
        {
            // Disposition rules, first match wins: an outlawing crew or a hotbox means Recrew, a
            // mechanical failure of 180 minutes or more means Annul, and anything else means Hold.
            // Examples: mechanical 180 gives Annul, mechanical 179 gives Hold, and mechanical 200
            // with CrewWillOutlaw gives Recrew.
            var recrew = false;
            DelayDisposition disposition;
            if (delay.CrewWillOutlaw || delay.Cause == DelayCause.Hotbox)
            {
                disposition = DelayDisposition.Recrew;
                recrew = true;
            }
            else if (delay.Cause == DelayCause.MechanicalFailure && delay.EstimatedMinutes >= 180)
            {
                disposition = DelayDisposition.Annul;
            }
            else
            {
                disposition = DelayDisposition.Hold;
            }

            // The agent receives the disposition already chosen and is asked only to explain it,
            // so its reply never changes Disposition or RecrewOrdered.
            var npcContext = BuildNpcContext(trainMaster, division);
            var prompt = $"Train {delay.TrainSymbol} delayed at {delay.Location} — cause {delay.Cause}, " +
                         $"about {delay.EstimatedMinutes} min. Recommended disposition: {disposition}. " +
                         "Explain the call in character in two sentences.";
            var conversation = NpcSessionConversation.Create(
                trainMaster.OrganizationId, Guid.Empty, trainMaster.Id,
                null, division.GameTime);

            var response = await _agentService.SendMessageAsync(
                trainMaster, conversation, prompt, npcContext, cancellationToken);

            return new DelayManagementResult
            {
                Success = true,
                Disposition = disposition,
                RecrewOrdered = recrew,
                Reasoning = (response.Success && !string.IsNullOrWhiteSpace(response.Response))
                    ? response.Response
                    : $"{disposition} {delay.TrainSymbol} ({delay.Cause}, ~{delay.EstimatedMinutes} min).",
                CreditsCharged = response.CreditsCharged,
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to manage delay for {Train}", delay.TrainSymbol);
            return DelayManagementResult.Error("Delay management failed: " + ex.Message);
        }
    }

    /// <summary>
    /// No try/catch here, so exceptions from context building or the agent service reach the
    /// caller.
    /// </summary>
    public async Task<NpcResponseResult> HandleMessageAsync(
        NpcPersona trainMaster, string message,
        DivisionOperatingContext division, CancellationToken cancellationToken = default)
    {
        var npcContext = BuildNpcContext(trainMaster, division);
        npcContext = npcContext with { RoleSpecificContext = BuildDivisionStatePrompt(division) };

        var conversation = NpcSessionConversation.Create(
            trainMaster.OrganizationId, Guid.Empty, trainMaster.Id,
            null, division.GameTime);

        return await _agentService.SendMessageAsync(
            trainMaster, conversation, message, npcContext, cancellationToken);
    }

    /// <summary>
    /// Every era gets the four base tools. Era1 and Era2 add three, Era3 adds two, and any other
    /// era value falls to the else branch and adds three. That gives 7, 6 or 7 tools.
    /// </summary>
    public IReadOnlyList<TrainMasterTool> GetAvailableTools(RailroadEra era)
    {
        var tools = new List<TrainMasterTool>
        {
            new() { Name = "CrewBoard", Description = "View the extra board and crew rest/on-duty status" },
            new() { Name = "TrainLineup", Description = "Build and re-sequence the daily train lineup" },
            new() { Name = "DelayLog", Description = "Track and dispose of active delays" },
            new() { Name = "HoursOfServiceCheck", Description = "Verify a crew is legal to call" },
        };
        if (era is RailroadEra.Era1 or RailroadEra.Era2)
        {
            tools.Add(new() { Name = "CrewCallerByMessenger", Description = "Call crews by call-boy / messenger" });
            tools.Add(new() { Name = "Telegraph", Description = "Telegraph for lineup coordination" });
            tools.Add(new() { Name = "TimeBook", Description = "Manual crew time book and register" });
        }
        else if (era == RailroadEra.Era3)
        {
            tools.Add(new() { Name = "CrewCallByPhone", Description = "Telephone crew-calling office" });
            tools.Add(new() { Name = "Radio", Description = "Radio coordination with road crews" });
        }
        else
        {
            tools.Add(new() { Name = "CrewManagementSystem", Description = "Computer crew-management / auto-call system" });
            tools.Add(new() { Name = "Radio", Description = "Radio coordination with road crews" });
            tools.Add(new() { Name = "ElectronicHosRecorder", Description = "Electronic hours-of-service tracking" });
        }
        return tools.AsReadOnly();
    }

    /// <summary>
    /// Example: a train with neither crew nor power gives "needs crew, needs power", and one with
    /// both gives "ready to call".
    /// </summary>
    private static string BuildReadinessNote(LineupTrainInfo t)
    {
        var notes = new List<string>();
        if (!t.CrewAssigned) notes.Add("needs crew");
        if (!t.PowerAssigned) notes.Add("needs power");
        return notes.Any() ? string.Join(", ", notes) : "ready to call";
    }

    /// <summary>
    /// Shared by every agent call. Empty crew, lineup or delay collections become null rather than
    /// empty strings, so those context fields are simply absent.
    /// </summary>
    private static NpcContext BuildNpcContext(NpcPersona trainMaster, DivisionOperatingContext division)
    {
        // The crew board text goes into PendingOrders, one indented line per crew with rest hours
        // and a marked-off flag.
        var activeCrews = division.Crews.Any()
            ? string.Join("\n", division.Crews.Select(c =>
                $"  {c.Name} ({c.Craft}): {c.HoursRestedSinceLastTie:F1}h rest" +
                (c.IsMarkedUp ? "" : " [marked off]")))
            : null;
        // The lineup is listed here in priority order and unfiltered, unlike BuildLineupAsync, so
        // cancelled and on-time trains are also visible to the agent.
        var activeTrains = division.Lineup.Any()
            ? string.Join("\n", division.Lineup
                .OrderBy(t => t.Priority)
                .Select(t => $"  {t.Symbol} (pri {t.Priority}): {t.Status}" +
                             (t.CrewAssigned ? "" : " [no crew]")))
            : null;
        var issues = new StringBuilder();
        foreach (var delay in division.ActiveDelays)
        {
            issues.AppendLine($"{delay.TrainSymbol} delayed {delay.EstimatedMinutes} min at {delay.Location} ({delay.Cause}).");
        }

        return new NpcContext
        {
            GameTime = division.GameTime,
            Era = division.Era,
            Location = division.DivisionName,
            Weather = division.Weather,
            ActiveTrains = activeTrains,
            PendingOrders = activeCrews,
            CurrentIssues = issues.Length > 0 ? issues.ToString() : null,
        };
    }

    /// <summary>
    /// Example: a division named "East" gives job id "TM-East" and job name "Train Master - East".
    /// The session id is empty because no operating session is tied to this work.
    /// </summary>
    private static NpcSessionAssignment BuildAssignment(NpcPersona trainMaster, DivisionOperatingContext division)
    {
        return NpcSessionAssignment.Create(
            organizationId: trainMaster.OrganizationId,
            opsSessionId: Guid.Empty,
            jobId: "TM-" + division.DivisionName,
            jobName: "Train Master - " + division.DivisionName,
            role: NpcRole.DirtServicesManager,
            trafficLevel: TrafficLevel.Moderate,
            npcPersonaId: trainMaster.Id,
            location: division.DivisionName);
    }

    private static string BuildDivisionStatePrompt(DivisionOperatingContext division)
    {
        var sb = new StringBuilder();
        sb.AppendLine("## Division Operating Picture");
        sb.AppendLine($"Division: {division.DivisionName}");
        // The rested count uses the same threshold as CallCrewAsync: a crew with rest at or above
        // MinRestHours counts as rested, and one below it would be refused.
        sb.AppendLine($"Crews on board: {division.Crews.Count} " +
                      $"({division.Crews.Count(c => c.HoursRestedSinceLastTie >= division.MinRestHours)} rested)");
        sb.AppendLine($"Trains in lineup: {division.Lineup.Count}");
        sb.AppendLine($"Active delays: {division.ActiveDelays.Count}");
        sb.AppendLine($"Hours-of-service: {division.MaxOnDutyHours}h on-duty / {division.MinRestHours}h rest");
        return sb.ToString();
    }

    /// <summary>
    /// Parse the agent's actions envelope, which may be a JSON array of action
    /// strings/objects. Falls back to treating the raw payload as a single action.
    /// </summary>
    private static List<string> ParseActionsJson(string actionsJson)
    {
        if (string.IsNullOrWhiteSpace(actionsJson)) return new();
        try
        {
            var element = JsonSerializer.Deserialize<JsonElement>(actionsJson);
            if (element.ValueKind == JsonValueKind.Array)
            {
                // String elements are taken as their text and any other element as its raw JSON;
                // empty results are dropped. Example: ["Call crew A", {"x":1}, ""] gives two
                // actions, "Call crew A" and the object's JSON text.
                return element.EnumerateArray()
                    .Select(e => e.ValueKind == JsonValueKind.String
                        ? (e.GetString() ?? "")
                        : e.ToString())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
            }
            // Valid JSON that is not an array, such as a single object or quoted string, is kept
            // whole as one action, quotes included.
            return new List<string> { actionsJson };
        }
        catch (JsonException)
        {
            // Text that is not valid JSON also becomes a single action, so a plain-sentence reply
            // from the agent is still kept.
            return new List<string> { actionsJson };
        }
    }

    private static List<TrainMasterAction> ParseActions(List<string> rawActions)
    {
        var actions = new List<TrainMasterAction>();
        var priority = 1;
        foreach (var raw in rawActions)
        {
            // Arms are tested in order on the lowercased text, and the first match wins. "Recrew
            // train 12" has "crew" but no "call", so it becomes Recrew, while "Call a recrew"
            // matches the first arm and becomes CallCrew.
            var actionType = raw.ToLowerInvariant() switch
            {
                var s when s.Contains("call") && s.Contains("crew") => "CallCrew",
                var s when s.Contains("recrew") => "Recrew",
                var s when s.Contains("annul") => "Annul",
                var s when s.Contains("lineup") || s.Contains("line up") => "BuildLineup",
                var s when s.Contains("delay") || s.Contains("hold") => "ManageDelay",
                var s when s.Contains("section") => "RunSection",
                _ => "General"
            };
            actions.Add(new TrainMasterAction
            {
                ActionType = actionType,
                Priority = priority++,
                Description = raw,
            });
        }
        return actions;
    }
}
