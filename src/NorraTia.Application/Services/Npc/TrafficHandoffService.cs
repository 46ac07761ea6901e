using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using System.Text.Json;

namespace NorraTia.Application.Services.Npc;

/// <summary>
/// Employee-handoff side-effect default implementation.
///
/// Implements the two handoff directions:
///   - NpcToPlayer: build train_state snapshot + LLM briefing. The persona is
///     advisory — when it can't be resolved, no briefing is generated but the
///     claim STILL proceeds (a no-longer-enabled persona shouldn't block a
///     player from taking stewardship of their own seat).
///   - PlayerToNpc: build train_state snapshot + LLM summary. The persona IS
///     required for this direction (the player needs to know which NPC is
///     resuming).
///
/// Both directions call SaveChangesAsync after the aggregate mutation —
/// we're the orchestrator layer that owns the transaction boundary for these
/// flows.
/// </summary>
public class TrafficHandoffService : ITrafficHandoffService
{
    private readonly IApplicationDbContext _context;
    private readonly INpcAgentService _agentService;
    private readonly ILogger<TrafficHandoffService> _logger;

    public TrafficHandoffService(
        IApplicationDbContext context,
        INpcAgentService agentService,
        ILogger<TrafficHandoffService> logger)
    {
        _context = context;
        _agentService = agentService;
        _logger = logger;
    }

    public async Task<Result<HandoffTakeoverResult>> TakeoverAsync(
        HandoffTakeoverRequest request, CancellationToken cancellationToken = default)
    {
        // Guid.Empty checks run before any query, so a malformed request fails without touching
        // the database; the first missing id found is the only one reported.
        if (request.OpsSessionId == Guid.Empty)
            return Result<HandoffTakeoverResult>.Failure("OpsSessionId is required.");
        if (request.AssignmentId == Guid.Empty)
            return Result<HandoffTakeoverResult>.Failure("AssignmentId is required.");
        if (request.PlayerId == Guid.Empty)
            return Result<HandoffTakeoverResult>.Failure("PlayerId is required.");
        if (request.PlayerOrganizationId == Guid.Empty)
            return Result<HandoffTakeoverResult>.Failure("PlayerOrganizationId is required.");

        var session = await _context.OpsSessions
            .FirstOrDefaultAsync(s => s.Id == request.OpsSessionId, cancellationToken);
        if (session == null)
            return Result<HandoffTakeoverResult>.Failure($"OpsSession {request.OpsSessionId} not found.");
        // Only a Running session can be taken over; Paused, Completed or any other status is
        // refused with its current value in the message.
        if (session.Status != OpsSessionStatus.Running)
            return Result<HandoffTakeoverResult>.Failure(
                $"Takeover requires a Running session; session is {session.Status}.");

        // The lookup is scoped by both assignment and session id, so an assignment id from another
        // session reads as not found; soft-deleted rows (DeletedAt set) are excluded.
        var assignment = await _context.NpcSessionAssignments
            .FirstOrDefaultAsync(a => a.Id == request.AssignmentId && a.OpsSessionId == request.OpsSessionId && a.DeletedAt == null,
                cancellationToken);
        if (assignment == null)
            return Result<HandoffTakeoverResult>.Failure(
                $"Seat assignment {request.AssignmentId} not found in session {request.OpsSessionId}.");
        if (!assignment.IsActive)
            return Result<HandoffTakeoverResult>.Failure("Seat assignment is not active.");
        // Takeover is only valid from NpcControlled; a seat already held by a player, or in any
        // other mode, fails here before any mutation.
        if (assignment.Mode != JobAssignmentMode.NpcControlled)
            return Result<HandoffTakeoverResult>.Failure(
                $"Seat is not NPC-controlled (current mode: {assignment.Mode}); cannot take over.");

        // Snapshot whatever trainState the caller supplied so the player gets
        // a full picture to pick up.
        var handoffContextJson = BuildTrainStateJson(
            request.CurrentConsistJson, request.PendingOrdersJson, request.CurrentIssuesJson, request.Location);

        // Resolve persona for briefing (advisory: a missing persona doesn't block).
        NpcPersona? persona = null;
        // A seat with no NpcPersonaId, or one whose persona row is gone, leaves persona null; the
        // claim still proceeds, just without a briefing.
        if (assignment.NpcPersonaId.HasValue)
        {
            persona = await _context.NpcPersonas
                .FirstOrDefaultAsync(p => p.Id == assignment.NpcPersonaId.Value, cancellationToken);
        }

        // Aggregate transition (mutates in-memory only).
        assignment.ClaimByPlayer(
            request.PlayerId,
            request.PlayerOrganizationId,
            handoffContextJson);

        // LLM briefing — only when we have a persona to ground the prompt.
        var briefing = string.Empty;
        // The claim has already been applied in memory, so a briefing call that fails or is
        // skipped never undoes it; the result then carries an empty Briefing.
        if (persona != null)
        {
            var npcContext = BuildNpcContext(session, request.Location, request.CurrentConsistJson,
                request.PendingOrdersJson, request.CurrentIssuesJson);
            var briefingResult = await _agentService.GetHandoffBriefingAsync(
                persona, assignment, npcContext, cancellationToken);
            if (briefingResult.Success)
            {
                briefing = briefingResult.Response;
            }
            else
            {
                _logger.LogWarning(
                    "Handoff briefing generation failed for persona {PersonaId} on seat {AssignmentId}: {Error}",
                    persona.Id, assignment.Id, briefingResult.ErrorMessage);
                // Briefing failure is non-fatal — player still gets the
                // ClaimByPlayer transition; they just don't see the LLM
                // narrative. The trainState snapshot still flowed through.
            }
        }

        // Auto-complete the handoff (single-step wire-through).
        assignment.CompletePlayerHandoff();

        // One SaveChangesAsync persists both ClaimByPlayer and CompletePlayerHandoff together; if
        // it throws, neither transition is stored and the exception propagates uncaught.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Seat {AssignmentId} taken over by player {PlayerId} in session {SessionId} (NPC→Player).",
            assignment.Id, request.PlayerId, request.OpsSessionId);

        // Mode is read after CompletePlayerHandoff, so it reports the post-handoff mode rather
        // than the mode at claim time.
        return Result<HandoffTakeoverResult>.Success(new HandoffTakeoverResult
        {
            Mode = assignment.Mode,
            AssignmentId = assignment.Id,
            Briefing = briefing,
        });
    }

    public async Task<Result<HandoffHandbackResult>> HandbackAsync(
        HandoffHandbackRequest request, CancellationToken cancellationToken = default)
    {
        // Unlike takeover, handback needs no player ids but does require the persona that will
        // resume the seat.
        if (request.OpsSessionId == Guid.Empty)
            return Result<HandoffHandbackResult>.Failure("OpsSessionId is required.");
        if (request.AssignmentId == Guid.Empty)
            return Result<HandoffHandbackResult>.Failure("AssignmentId is required.");
        if (request.ResumingNpcPersonaId == Guid.Empty)
            return Result<HandoffHandbackResult>.Failure("ResumingNpcPersonaId is required.");

        // Handback does not check session status, so it is accepted in any state the session row
        // exists in.
        var session = await _context.OpsSessions
            .FirstOrDefaultAsync(s => s.Id == request.OpsSessionId, cancellationToken);
        if (session == null)
            return Result<HandoffHandbackResult>.Failure($"OpsSession {request.OpsSessionId} not found.");

        var assignment = await _context.NpcSessionAssignments
            .FirstOrDefaultAsync(a => a.Id == request.AssignmentId && a.OpsSessionId == request.OpsSessionId && a.DeletedAt == null,
                cancellationToken);
        if (assignment == null)
            return Result<HandoffHandbackResult>.Failure(
                $"Seat assignment {request.AssignmentId} not found in session {request.OpsSessionId}.");
        // Only a PlayerControlled seat can be handed back; this also stops a second handback on a
        // seat already returned to an NPC. IsActive is not checked here, unlike takeover.
        if (assignment.Mode != JobAssignmentMode.PlayerControlled)
            return Result<HandoffHandbackResult>.Failure(
                $"Seat is not player-controlled (current mode: {assignment.Mode}); cannot hand back.");

        // Resolve the resuming persona and fail the request if it's missing.
        var persona = await _context.NpcPersonas
            .FirstOrDefaultAsync(p => p.Id == request.ResumingNpcPersonaId, cancellationToken);
        if (persona == null)
            return Result<HandoffHandbackResult>.Failure(
                $"Resuming NPC persona {request.ResumingNpcPersonaId} not found.");

        // Generate the handback summary BEFORE we mutate the aggregate so the
        // player's last-seen trainState + the summary both flow into the
        // NPC-active state.
        var trainStateJson = BuildTrainStateJson(
            request.CurrentConsistJson, request.PendingOrdersJson, request.CurrentIssuesJson, request.Location);
        var npcContext = BuildNpcContext(session, request.Location, request.CurrentConsistJson,
            request.PendingOrdersJson, request.CurrentIssuesJson);
        // The summary's success is not inspected; whatever string comes back is stored, and an
        // exception here aborts the request before any mutation or save.
        var summary = await _agentService.GenerateHandoffSummaryAsync(
            persona, assignment, npcContext, cancellationToken);

        // Stitch the summary into the trainState blob so the resuming NPC has it
        // as context.
        var enrichedTrainState = MergeSummaryIntoTrainState(trainStateJson, summary);

        // `persona` was resolved above, so ResumingNpcPersonaId refers to a
        // real NpcPersona row.
        assignment.ReleaseToNpc(request.ResumingNpcPersonaId, enrichedTrainState);
        // ReleaseToNpc and CompleteNpcHandoff run back to back and are saved together below, so no
        // intermediate handoff state is ever persisted.
        assignment.CompleteNpcHandoff();

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Seat {AssignmentId} handed back to NPC {PersonaId} in session {SessionId} (Player→NPC).",
            assignment.Id, request.ResumingNpcPersonaId, request.OpsSessionId);

        return Result<HandoffHandbackResult>.Success(new HandoffHandbackResult
        {
            Mode = assignment.Mode,
            AssignmentId = assignment.Id,
            ResumingNpcPersonaId = request.ResumingNpcPersonaId,
        });
    }

    // ---------- Helpers ----------

    /// <summary>
    /// Compose a trainState blob from raw caller payloads. Each caller-supplied
    /// string is parsed as JSON (so the snapshot reads as nested objects in the
    /// DB, not as escaped JSON strings); empty inputs are stored as null and
    /// malformed ones as the raw string.
    /// </summary>
    private static string BuildTrainStateJson(
        string? consistJson, string? pendingOrdersJson, string? currentIssuesJson, string? location)
    {
        // Inputs that parse as JSON are stored as nested values, and anything unparsable as a
        // plain string, so a consumer must accept either shape under each key. For example,
        // "[1,2]" becomes the array [1,2], while "abc" stays the string "abc".
        var dict = new Dictionary<string, object?>
        {
            ["consist"] = ToJsonNode(consistJson),
            ["pendingOrders"] = ToJsonNode(pendingOrdersJson),
            ["currentIssues"] = ToJsonNode(currentIssuesJson),
            ["location"] = location,
            ["capturedAtUtc"] = DateTime.UtcNow,
        };
        return JsonSerializer.Serialize(dict);
    }

    /// <summary>
    /// Inject the LLM-generated handback summary into the trainState blob under
    /// the "playerWorkSummary" key so the resuming NPC sees what the player did.
    /// </summary>
    private static string MergeSummaryIntoTrainState(string trainStateJson, string summary)
    {
        try
        {
            // A JSON null literal deserializes to null, and an empty dictionary is used instead. A
            // non-object root such as an array throws JsonException and takes the fallback below.
            var doc = JsonSerializer.Deserialize<Dictionary<string, object?>>(trainStateJson)
                      ?? new Dictionary<string, object?>();
            // The summary is usually prose, so ToJsonNode normally keeps it as a string; only a
            // summary that is itself valid JSON gets embedded as nested JSON. A blank summary is
            // stored as null.
            doc["playerWorkSummary"] = ToJsonNode(summary);
            return JsonSerializer.Serialize(doc);
        }
        catch (JsonException)
        {
            // If trainStateJson is malformed, skip the merge so the original
            // data stays untouched.
            return trainStateJson;
        }
    }

    /// <summary>
    /// Parse a JSON string into a JSON-friendly object for nested embedding.
    /// Empty/null inputs → null. Malformed JSON → the raw string (preserving
    /// whatever the caller sent rather than coercing to null).
    /// </summary>
    private static object? ToJsonNode(string? raw)
    {
        // Whitespace-only input counts as empty and yields null, not the raw string.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            // JsonElement keeps the parsed value as it is, so Serialize writes it back as nested
            // JSON rather than as an escaped string.
            return JsonSerializer.Deserialize<JsonElement>(raw);
        }
        catch (JsonException)
        {
            return raw; // Caller will see the raw string verbatim.
        }
    }

    /// <summary>
    /// Build the NpcContext envelope the LLM agent service expects. Only the
    /// fields we can derive at the boundary are populated.
    /// </summary>
    private static NpcContext BuildNpcContext(
        OpsSession session,
        string? location,
        string? consistJson,
        string? pendingOrdersJson,
        string? currentIssuesJson) => new()
    {
        GameTime = session.OpsClockStartTimeUtc ?? session.StartedAtUtc,
        Era = ParseEra(session.Era),
        Location = location ?? string.Empty,
        ActiveTrains = consistJson ?? "[]",
        PendingOrders = pendingOrdersJson ?? "[]",
        CurrentIssues = currentIssuesJson ?? "[]",
    };

    /// <summary>
    /// Matching ignores case. An era string that matches no RailroadEra member falls back to Modern
    /// silently, so a misspelled era is not reported.
    /// </summary>
    private static RailroadEra ParseEra(string era) =>
        Enum.TryParse<RailroadEra>(era, ignoreCase: true, out var parsed)
            ? parsed
            : RailroadEra.Modern;
}
