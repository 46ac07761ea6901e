namespace NorraTia.Application.Interfaces;

/// <summary>
/// Read-only observation methods on
/// top of the TRIP receipt feed (the read side of the
/// Operations Center) — see RAILCOMMAND_BLUEPRINT.md sections 5-6
/// for the full feature spec.
///
/// The write side lands separately and adds:
///   AssignCrewAsync, AssignPowerAsync, ResolveConflictAsync
/// Pattern is the same as TripService: queue an action via the
/// existing TRIP endpoints, stream status, return the receipt.
/// No new write paths inside this service; reads only.
///
/// All methods stamp + filter by tenantId extracted from
/// TenantContext (the caller's JWT claim), so tenant isolation
/// is enforced regardless of which user calls the endpoint.
/// </summary>
public interface IOperationsCenterService
{
    /// <summary>
    /// Per-account roster carrying every
    /// crew, every power, every yard. Shape:
    /// {
    ///   accountId, generatedAt,
    ///   account:  {id, name, code, isDirect},
    ///   summary:  {totalCrews, onDutyCrews, availableCrews, atLocalCrews,
    ///              restingCrews, optedOutCrews, totalPowers, availablePowers,
    ///              outOfServicePowers, totalYards, openYards},
    ///   crews:    [{id, code, name, position, status, currentYard,
    ///               fatigueRemainingMinutes, customerServiceScore,
    ///               callingRequestedAt, estimatedWakeUpAt, fatigueEndsAt,
    ///               callForDutyRefusedReason, lastHomeYardReturnAt,
    ///               activeTrainSymbol, assignedUnitCount}],
    ///   powers:   [{id, label, model, status, currentYard, type,
    ///               trainSymbol, positionInTrain}],
    ///   yards:    [{code, name, size, priorityRank, isOpen,
    ///               crewsHere, powersHere}]
    /// }
    ///
    /// Crew rows include 10 new fields (per-crew readiness state,
    /// fatigue clock, score, refusal reason, last-home record) so
    /// the Crew Board can render the full constraint picture from
    /// one fetch. Power rows still rely on the lifecycle replay
    /// since the constraint state for power is dispatch/service-only
    /// (no roster-availability gate); Operations Center replays the
    /// receipt feed to resolve current status.
    /// </summary>
    Task<string> GetOperationsCenterRosterAsync(Guid accountId);

    /// <summary>
    /// Operations Center. Cross-scope visibility
    /// for in-flight trains — RailCommand's own dispatches AND
    /// shipper "Submit" uploads — replayed through the lifecycle
    /// state machine. Shape:
    /// { trains: [{trainSymbol, accountId, accountName, phase,
    ///            eventCount, firstEventAt, lastEventAt,
    ///            aggregateStatus, assignedOperatorUserId,
    ///            outcome, outcomeAt, holdReason}] }
    ///
    /// Each train's phase comes from ComputePhase() — the
    /// lifecycle is the source of truth; the Operations Center
    /// surface is just a cross-scope view onto the same data.
    /// scheduled_for is honored: trains scheduled in the future
    /// still appear with phase=Pending so the operator can see
    /// what's queued.
    /// </summary>
    Task<string> GetOperationsCenterTrainsAsync(Guid accountId);

    /// <summary>
    /// Audit Log home. Email-and-DocuSign grade read-side
    /// audit trail for the tenant. Reads every receipt carrying
    /// <c>event=AuditEvent</c> subjecting this tenant, optionally filtered by
    /// actor and event-type prefix, sorted most-recent-first.
    ///
    /// <para>
    /// State is fully event-sourced: no side tables to keep in sync. If a
    /// future row gets DELETEd for retention or compliance reasons, the count
    /// drops and the integrity chain reports the row as missing — that&apos;s
    /// the desired tamper-evidence behavior.
    /// </para>
    ///
    /// <para>
    /// Shape:
    /// {
    ///   tenantId,
    ///   generatedAt,
    ///   filters: { eventTypePrefix, actorUserId, since, until },
    ///   summary: { totalEvents, distinctActors, distinctEventTypes,
    ///              oldestEventAt, newestEventAt },
    ///   events: [{
    ///     receiptRowId,
    ///     occurredAt,
    ///     eventType,
    ///     actorUserId,
    ///     actorName,
    ///     subjectId,
    ///     payload,         // raw JSON string
    ///     hostname,
    ///     processName,
    ///     rowHash,         // populated when the row carries an integrity envelope
    ///     signatureStatus  // "absent" | "present-unsigned"
    ///   }],
    ///   integrity: { available, latestHash, anchoredThrough }
    /// }
    /// </para>
    ///
    /// <para>Parameters:</para>
    /// <list type="bullet">
    ///   <item><description>
    ///     <paramref name="eventTypePrefix"/> — case-insensitive match on the
    ///     leading segment before the first dot. Prefix-only by design:
    ///     "user" matches user.role_changed / user.removed but NOT any
    ///     hypothetical feedback.user-mentioned event.
    ///   </description></item>
    ///   <item><description>
    ///     <paramref name="actorUserIdFilter"/> — exact match on the audit
    ///     subject&apos;s userId. Use to scope to a single person&apos;s
    ///     activity.
    ///   </description></item>
    ///   <item><description>
    ///     <paramref name="since"/>/<paramref name="until"/> — half-open
    ///     time range, inclusive start, exclusive end. Either bound may be
    ///     null.
    ///   </description></item>
    ///   <item><description>
    ///     <paramref name="limit"/> — cap the events array (after filtering
    ///     + sorting). Summary stays accurate for the full window.
    ///   </description></item>
    /// </list>
    ///
    /// Tenant scope is enforced by the existing receipt filter (subject lands
    /// in the tenant view or payload account/base/crew context carries a
    /// matching accountId/subId/locoId). No additional tenant filter inside
    /// this method — the platform generator already stamps tenant context on
    /// every AuditEvent.
    /// </summary>
    Task<string> GetAuditLogAsync(
        Guid accountId,
        string? eventTypePrefix = null,
        Guid? actorUserIdFilter = null,
        DateTime? since = null,
        DateTime? until = null,
        int limit = 200);
}
