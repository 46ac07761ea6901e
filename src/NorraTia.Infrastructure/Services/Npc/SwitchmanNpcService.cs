/*
 * Runs a switchman NPC's ground work against a SwitchingContext snapshot and returns a typed
 * result for each kind of job. Ground moves and couplings first pass safety gates: blue flags,
 * track capacity, kicking on a grade, and handbrakes when cutting on a grade. Only moves and
 * couplings that pass are sent to the NPC agent, which narrates them in character. Every agent
 * call builds a fresh session and an NpcContext that summarises tracks, the cut and open hazards.
 * When the agent fails or returns blank text, a fixed fallback narrative is used instead. Lining a
 * switch and listing era tools are worked out locally with no agent call.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// Era-aware switchman: hand throws, working the cut on the ground, and hand signals.
/// Safety first: blue flags, handbrakes on a grade, and hand throws that validate lock state
/// before firing.
/// </summary>
public class SwitchmanNpcService : ISwitchmanNpcService
{
    /// <summary>
    /// Every narrative and acknowledgement goes through this agent service, and its reported
    /// credits are passed back on the results.
    /// </summary>
    private readonly INpcAgentService _agentService;
    private readonly NpcPromptBuilder _promptBuilder;
    private readonly ILogger<SwitchmanNpcService> _logger;

    public SwitchmanNpcService(
        INpcAgentService agentService,
        NpcPromptBuilder promptBuilder,
        ILogger<SwitchmanNpcService> logger)
    {
        _agentService = agentService;
        _promptBuilder = promptBuilder;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<SwitchMoveResult> ExecuteMoveAsync(
        NpcPersona switchman,
        GroundMoveRequest request,
        SwitchingContext context,
        CancellationToken cancellationToken = default)
    {
        // The catch turns any exception, including an agent failure or cancellation, into
        // SwitchMoveResult.Error, so callers get a result instead of an exception.
        try
        {
            // Safety gates first — never execute an infeasible move.
            var hold = CheckMoveFeasibility(request, context);
            // A non-null hold is a human-readable refusal reason, so no steps are built and the
            // agent is never called for a held move.
            if (hold != null)
            {
                _logger.LogInformation("Ground move {Move} {From}->{To} held: {Hold}",
                    request.MoveType, request.FromTrack, request.ToTrack, hold);
                return SwitchMoveResult.Refused(hold);
            }

            // Steps are built only after the move is known to be feasible, and the same list feeds
            // both the prompt and the returned result.
            var steps = BuildMoveSteps(request, context);
            var signals = BuildHandSignals(request, context.Era);

            var npcContext = BuildNpcContext(switchman, context);
            var prompt = BuildMovePrompt(request, context, steps);
            // A new session is created for each move, with an empty Guid and nulls for the other
            // optional arguments, rather than reusing one across calls.
            var session = NpcSessionConversation.Create(
                switchman.OrganizationId, Guid.Empty, switchman.Id, null, context.GameTime, null, null);
            var response = await _agentService.SendMessageAsync(
                switchman, session, prompt, npcContext, cancellationToken);

            // EstimatedMinutes allows two minutes per car with a floor of 2: 0 or 1 car gives 2,
            // and 5 cars give 10. CreditsCharged comes from the agent response even when the
            // fallback narrative is used.
            return new SwitchMoveResult
            {
                Success = true,
                MoveCompleted = true,
                Steps = steps,
                HandSignalsUsed = signals,
                EstimatedMinutes = Math.Max(2, request.CarCount * 2),
                Narrative = response.Success && !string.IsNullOrWhiteSpace(response.Response)
                    ? response.Response
                    : $"Executed {request.MoveType} of {request.CarCount} car(s) {request.FromTrack}→{request.ToTrack}.",
                CreditsCharged = response.CreditsCharged
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to execute ground move for switchman {Id}", switchman.Id);
            return SwitchMoveResult.Error("Ground move failed: " + ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<CouplingResult> CoupleOrCutAsync(
        NpcPersona switchman,
        CouplingRequest request,
        SwitchingContext context,
        CancellationToken cancellationToken = default)
    {
        // Errors in the handbrake check, the prompt or the agent call all become
        // CouplingResult.Error.
        try
        {
            // Non-coupling (cut) ops on a grade require handbrakes on the cut.
            if (!request.IsCoupling && context.OnGrade)
            {
                // Lists the reporting marks of every car in the cut whose handbrake is not set.
                // For a cut of three with two brakes off, both marks appear in the hold message.
                // Coupling, or any work off a grade, skips this check.
                var unset = context.Cut.Where(c => !c.HandbrakeSet).Select(c => c.ReportingMark).ToList();
                if (unset.Any())
                {
                    var hold = "Cannot cut away on a grade — handbrakes not set on "
                        + string.Join(", ", unset) + ".";
                    _logger.LogInformation("Coupling op held: {Hold}", hold);
                    // A hold still reports Success because the request was handled, but Completed
                    // is false and the hold text is also the narrative, so the agent is not
                    // called.
                    return new CouplingResult
                    {
                        Success = true,
                        Completed = false,
                        ThreeStepProtectionApplied = false,
                        SafetyHold = hold,
                        Narrative = hold
                    };
                }
            }

            // Three-step protection depends only on the request's flag. The flag chooses the
            // prompt wording and is echoed back as ThreeStepProtectionApplied.
            var threeStep = request.RequiresGoingBetweenCars;
            var npcContext = BuildNpcContext(switchman, context);
            var op = request.IsCoupling ? "couple" : "cut";
            var prompt = $"You are going to {op} at {request.AtCouplingPoint}. " +
                         (threeStep
                             ? "Confirm three-step protection (engine stopped, reverser centered, brakes applied) before going between cars, then make the joint. "
                             : "Make the move from the ground. ") +
                         "Narrate in character in two sentences.";
            var session = NpcSessionConversation.Create(
                switchman.OrganizationId, Guid.Empty, switchman.Id, null, context.GameTime, null, null);
            var response = await _agentService.SendMessageAsync(
                switchman, session, prompt, npcContext, cancellationToken);

            // Completed is true whenever the agent call returns, whether or not the agent
            // succeeded; only the narrative falls back.
            return new CouplingResult
            {
                Success = true,
                Completed = true,
                ThreeStepProtectionApplied = threeStep,
                Narrative = response.Success && !string.IsNullOrWhiteSpace(response.Response)
                    ? response.Response
                    : (request.IsCoupling ? "Coupled" : "Cut") + " at " + request.AtCouplingPoint + ".",
                CreditsCharged = response.CreditsCharged
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed coupling op for switchman {Id}", switchman.Id);
            return CouplingResult.Error("Coupling op failed: " + ex.Message);
        }
    }

    /// <inheritdoc />
    public Task<HandSwitchResult> LineSwitchAsync(
        NpcPersona switchman,
        string switchId,
        SwitchPosition targetPosition,
        SwitchingContext context,
        CancellationToken cancellationToken = default)
    {
        // This method does no awaiting, so every outcome, including an exception, is wrapped with
        // Task.FromResult.
        try
        {
            // Validate against lock state: a spiked or locked switch never moves.
            var sw = context.Switches.FirstOrDefault(s => s.SwitchId == switchId);
            // Only switches listed in the context can be lined; an unknown id is an error, not a
            // refusal.
            if (sw == null)
            {
                return Task.FromResult(HandSwitchResult.Error($"Switch {switchId} is not in the working limits"));
            }
            // The spiked check comes before the lock check, so a switch that is both spiked and
            // locked reports the spiked reason. Refusals keep the switch's current position as
            // ResultingPosition.
            if (sw.IsSpiked)
            {
                return Task.FromResult(new HandSwitchResult
                {
                    Success = true,
                    Lined = false,
                    ResultingPosition = sw.Position,
                    Reason = $"Switch {switchId} is spiked — cannot be lined by hand."
                });
            }
            // Once both checks pass, the target position is reported without changing the
            // context's switch entry. A throw to the position the switch already holds still
            // returns Lined true, with an "already" reason.
            if (sw.IsLocked)
            {
                return Task.FromResult(new HandSwitchResult
                {
                    Success = true,
                    Lined = false,
                    ResultingPosition = sw.Position,
                    Reason = $"Switch {switchId} is locked — unlock authority required before lining."
                });
            }

            // The switch ends up in the target position.
            return Task.FromResult(new HandSwitchResult
            {
                Success = true,
                Lined = true,
                ResultingPosition = targetPosition,
                Reason = sw.Position == targetPosition
                    ? $"Switch {switchId} already {targetPosition}."
                    : $"Lined switch {switchId} to {targetPosition}."
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to line switch {Switch}", switchId);
            return Task.FromResult(HandSwitchResult.Error("Lining switch failed: " + ex.Message));
        }
    }

    /// <inheritdoc />
    public async Task<NpcResponseResult> AcknowledgeInstructionAsync(
        NpcPersona switchman,
        string instruction,
        SwitchingContext context,
        CancellationToken cancellationToken = default)
    {
        // Unlike the other agent calls, this one has no try/catch, so agent or session errors
        // reach the caller.
        var npcContext = BuildNpcContext(switchman, context);
        var session = NpcSessionConversation.Create(
            switchman.OrganizationId, Guid.Empty, switchman.Id, null, context.GameTime, null, null);
        // The "[Foreman]: " prefix marks the speaker of the instruction in the message sent to the
        // agent.
        return await _agentService.SendMessageAsync(
            switchman, session, "[Foreman]: " + instruction, npcContext, cancellationToken);
    }

    /// <inheritdoc />
    public IReadOnlyList<SwitchmanTool> GetAvailableTools(RailroadEra era)
    {
        // These five tools are present in every era; the branches below only add to them.
        var tools = new List<SwitchmanTool>
        {
            new() { Name = "HandSwitchKey", Description = "Throw and lock/unlock hand-throw switches" },
            new() { Name = "CouplerLift", Description = "Lift the cut lever to couple/uncouple" },
            new() { Name = "HandSignals", Description = "Direct the engineer with hand or lantern signals" },
            new() { Name = "Handbrake", Description = "Set and release car handbrakes" },
            new() { Name = "ThreeStepProtection", Description = "Request and confirm three-step protection" },
        };

        // Industrial and Transition add the lantern and whistle code, Classic adds fusees, flags
        // and early radio, and any other era value falls to the final branch.
        if (era is RailroadEra.Industrial or RailroadEra.Transition)
        {
            tools.Add(new() { Name = "Lantern", Description = "Night hand-signals with an oil/kerosene lantern" });
            tools.Add(new() { Name = "Whistle Communication", Description = "Acknowledge moves with the engine whistle code" });
        }
        else if (era == RailroadEra.Classic)
        {
            tools.Add(new() { Name = "FuseeAndFlag", Description = "Fusees and flags for protection" });
            tools.Add(new() { Name = "Radio", Description = "Early radio communication with the engineer" });
        }
        else
        {
            // The final branch adds radio, the remote-control belt-pack and end-of-train device
            // status.
            tools.Add(new() { Name = "Radio", Description = "Radio communication with the engineer" });
            tools.Add(new() { Name = "RemoteControlBelt", Description = "Remote-control locomotive (RCL) operator belt-pack" });
            tools.Add(new() { Name = "EotDevice", Description = "End-of-train device status" });
        }

        // A new list is built on each call and returned as a read-only wrapper.
        return tools.AsReadOnly();
    }

    // --- Helpers -------------------------------------------------------------

    private static string? CheckMoveFeasibility(GroundMoveRequest request, SwitchingContext context)
    {
        // Blue-flag and capacity checks apply only to moves that put cars onto the destination
        // track. The track may match by name or by id, and an unmatched track skips these checks
        // instead of refusing.
        if (request.MoveType is GroundMoveType.Shove or GroundMoveType.Kick or GroundMoveType.Spot)
        {
            var track = context.Tracks.FirstOrDefault(t =>
                t.TrackName == request.ToTrack || t.TrackId == request.ToTrack);
            if (track != null)
            {
                if (track.IsBlueFlagged)
                    return $"Cannot move into {request.ToTrack}: track is blue-flagged.";
                // A CapacityCars of 0 turns off the capacity limit. With capacity 10 and 3 spaces
                // remaining, a request for 4 cars is refused and a request for 3 passes.
                if (track.CapacityCars > 0 && request.CarCount > track.RemainingCapacityCars)
                    return $"Cannot {request.MoveType} {request.CarCount} car(s) into {request.ToTrack}: " +
                           $"only {track.RemainingCapacityCars} car space(s) remaining.";
            }
        }

        // The grade rule is checked after the track rules, so a blue-flag or capacity refusal is
        // reported before the kick-on-grade one.
        if (request.MoveType == GroundMoveType.Kick && context.OnGrade)
            return "Cannot kick cars on a grade — free-rolling movement prohibited.";

        // A null return means the move may go ahead.
        return null;
    }

    private static List<string> BuildMoveSteps(GroundMoveRequest request, SwitchingContext context)
    {
        var steps = new List<string>();
        // Each move type maps to a fixed ordered list of steps. Any type not named below gets a
        // single coupling step on the origin track.
        switch (request.MoveType)
        {
            case GroundMoveType.Pull:
                steps.Add($"Line route out of {request.FromTrack}");
                steps.Add($"Couple to the cut on {request.FromTrack}");
                steps.Add($"Pull {request.CarCount} car(s) clear toward {request.ToTrack}");
                break;
            case GroundMoveType.Shove:
                steps.Add($"Line route into {request.ToTrack}");
                steps.Add($"Shove {request.CarCount} car(s) in, riding the point");
                steps.Add("Couple to standing cars and apply slack");
                break;
            case GroundMoveType.Kick:
                steps.Add($"Line route to {request.ToTrack}");
                steps.Add("Pull, then cut on the fly and kick the car clear");
                break;
            case GroundMoveType.Spot:
                steps.Add($"Shove to the spot at {request.ToTrack}");
                steps.Add("Spot to the spotting mark and set handbrake");
                break;
            case GroundMoveType.RunAround:
                steps.Add("Cut away from the cut");
                steps.Add("Run the engine around on the runaround track");
                steps.Add("Recouple on the opposite end");
                break;
            default:
                steps.Add($"Couple to the cut on {request.FromTrack}");
                break;
        }
        return steps;
    }

    private static List<string> BuildHandSignals(GroundMoveRequest request, RailroadEra era)
    {
        var signals = new List<string>();
        // Spot shares Shove's come-ahead, reduce and stop sequence. RunAround and any other
        // unlisted type fall to the single "Ahead" signal.
        switch (request.MoveType)
        {
            case GroundMoveType.Pull:
                signals.Add("Back-up sign");
                signals.Add("Stop");
                break;
            case GroundMoveType.Shove:
            case GroundMoveType.Spot:
                signals.Add("Ahead/come-ahead");
                signals.Add("Reduce (washout) approaching the joint");
                signals.Add("Stop");
                break;
            case GroundMoveType.Kick:
                signals.Add("Ahead, then kick");
                break;
            default:
                signals.Add("Ahead");
                break;
        }
        return signals;
    }

    private static string BuildMovePrompt(GroundMoveRequest request, SwitchingContext context, List<string> steps)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Execute a {request.MoveType} of {request.CarCount} car(s) from {request.FromTrack} to {request.ToTrack}.");
        // Stating feasibility is accurate because this prompt is only built after
        // CheckMoveFeasibility returns null.
        sb.AppendLine("The move is verified feasible. Planned ground steps:");
        foreach (var s in steps)
            sb.AppendLine($"- {s}");
        sb.AppendLine("Narrate working the move from the ground, in character, in two or three sentences.");
        return sb.ToString();
    }

    private static NpcContext BuildNpcContext(NpcPersona switchman, SwitchingContext context)
    {
        // Each track becomes a line such as "  Yard 3: 4/10 cars [BLUE FLAG]"; with no tracks the
        // summary is null.
        var trackSummary = context.Tracks.Any()
            ? string.Join("\n", context.Tracks.Select(t =>
                $"  {t.TrackName}: {t.CurrentCarCount}/{t.CapacityCars} cars" +
                (t.IsBlueFlagged ? " [BLUE FLAG]" : "")))
            : null;

        // Cut cars are listed in PositionInCut order, whatever order the context holds them in,
        // and a set handbrake is tagged.
        var cutSummary = context.Cut.Any()
            ? string.Join("\n", context.Cut.OrderBy(c => c.PositionInCut)
                .Select(c => $"  {c.PositionInCut}: {c.ReportingMark}" + (c.HandbrakeSet ? " [HB set]" : "")))
            : null;

        var issues = new StringBuilder();
        if (context.OnGrade)
            issues.AppendLine("Working on a grade — secure cars before cutting away.");
        // The hazards note counts blue-flagged tracks; with none and no grade, CurrentIssues is
        // null.
        var blueFlagged = context.Tracks.Count(t => t.IsBlueFlagged);
        if (blueFlagged > 0)
            issues.AppendLine($"{blueFlagged} track(s) under blue-flag protection.");

        // The cut summary goes into ActiveTrains and the track summary into PendingOrders, reusing
        // the NpcContext fields to carry yard state.
        return new NpcContext
        {
            GameTime = context.GameTime,
            Era = context.Era,
            Location = context.YardOrTrackName,
            Weather = context.Weather,
            ActiveTrains = cutSummary,
            PendingOrders = trackSummary,
            CurrentIssues = issues.Length > 0 ? issues.ToString() : null
        };
    }
}
