namespace NorraTia.Application.Interfaces;

/// <summary>
/// Crew callout + lineup workflow.
///
/// <para>
/// Two methods, one class of behaviors. <see cref="CallCrewAsync"/> per-train triggers
/// FRA-compliant notification + crew transition; refuses with a narrative when the
/// crew isn&apos;t ready (future call time / resting / opted out / not available).
/// <see cref="ManageTrainLineupAsync"/> walks the account&apos;s non-terminal trains
/// and produces an ordered lineup the dispatcher can act on top-down.
/// </para>
///
/// <para>
/// The point of this workflow (per pilot feedback): a train that shows up without
/// a crewed engineer is a yard hand pulling in / parking, fueling, dropping cars,
/// taking cars to the stall — not executing the train's route. Engines that sit
/// at the yard aren&apos;t ready either. The lineup tool prioritizes by train then
/// by crew-and-power readiness so the dispatcher always has a defensible player.
/// </para>
/// </summary>
public interface ICrewDispatchService
{
    /// <summary>
    /// Call the crew the train is assigned to. Validates crew readiness
    /// (CreditsRepository + DispatchEvent) then transitions the crew to Available
    /// and emits both an AuditEvent (narrative) and a DispatchEvent (workflow record).
    /// </summary>
    Task<CrewCallResult> CallCrewAsync(Guid accountId, Guid basId, string trainSymbol, Guid? userId = null);

    /// <summary>
    /// Walk the account&apos;s non-terminal trains and produce a readiness-prioritized
    /// lineup the dispatcher can act on. The architectural vision is
    /// "park at the yard → call the crew → train departs" and the lineup tool
    /// orders trains accordingly: parked-at-depot first, then parked-at-neutral,
    /// then last-known-yard, with crew/power-idle bumps inside each band.
    /// </summary>
    Task<TrainLineupResult> ManageTrainLineupAsync(Guid accountId, Guid basId, Guid? userId = null);
}

/// <summary>
/// Outcome of a per-train crew call attempt.
///
/// <para>
/// Three paths:
/// <list type="number">
///   <item><see cref="CrewCalled"/> = true with <see cref="Narrative"/> describing the
///   notification (&quot;Call crew is Available. Notified at 19:55 per 49 CFR §228.403(a).
///   Estimated arrival 06:45 — Shreveport yard.&quot;)</item>
///   <item><see cref="CrewCalled"/> = false with <see cref="Narrative"/> describing why the
///   crew isn&apos;t ready (&quot;Scheduled — 6 hours 50 minutes away. Call permitted 11:45 PM
///   (5 PM in yard time + 2 hrs canonical). Need to wait...&quot;)</item>
///   <item><see cref="Success"/> = false with <see cref="ErrorMessage"/> for the unparseable
///   path (crew ID resolution, insufficient credits, etc.)</item>
/// </list>
/// </para>
/// </summary>
public record CrewCallResult
{
    /// <summary>
    /// Success is false only on the Error path. A refusal still reports Success = true with
    /// CrewCalled = false, so callers must check both flags to tell "crew called" apart from "crew
    /// not ready".
    /// </summary>
    public bool Success { get; init; }
    /// <summary>
    /// Set only by Error. It stays null on both the called path and the refused path.
    /// </summary>
    public string? ErrorMessage { get; init; }
    public bool CrewCalled { get; init; }
    /// <summary>
    /// Defaults to empty, which is what Error leaves behind. Do not treat an empty value as a crew
    /// that was resolved.
    /// </summary>
    public string CrewId { get; init; } = string.Empty;
    /// <summary>
    /// Set only by Refused. Null whenever the crew was called or the attempt failed.
    /// </summary>
    public string? RefusedReason { get; init; }
    /// <summary>
    /// On a refusal this holds the same text as RefusedReason, so callers can always render
    /// Narrative without branching.
    /// </summary>
    public string Narrative { get; init; } = string.Empty;
    /// <summary>
    /// Never set by either factory, so Error and Refused results report zero credits charged.
    /// </summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Leaves CrewCalled false and CrewId empty. This is the only factory that produces Success =
    /// false.
    /// </summary>
    public static CrewCallResult Error(string message) => new() { Success = false, ErrorMessage = message };

    /// <summary>
    /// A refusal counts as a successful call that declined to notify, not as an error. The reason
    /// is copied into both RefusedReason and Narrative.
    /// </summary>
    public static CrewCallResult Refused(string crewId, string reason) => new()
    {
        Success = true,
        CrewCalled = false,
        CrewId = crewId,
        RefusedReason = reason,
        Narrative = reason
    };
}

/// <summary>
/// Readiness-prioritized lineup for an account's in-flight trains. The dispatcher
/// uses this to decide which train to take actions on next — call whichever crew
/// is available for whichever train ranks at the top of the lineup.
/// </summary>
public record TrainLineupResult
{
    /// <summary>
    /// Only the Error factory sets this, and it sets it to false. A successful result must set
    /// Success = true explicitly, because the default is false.
    /// </summary>
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>Trains in dispatch-priority order. Highest priority = lowest sequence number.</summary>
    public List<LineupEntry> OrderedLineup { get; init; } = new();

    /// <summary>How many trains in the lineup need their crew called.</summary>
    public int TrainsNeedingCrew { get; init; }

    /// <summary>How many trains in the lineup need engine power pulled into position.</summary>
    public int TrainsNeedingPower { get; init; }

    /// <summary>Single-paragraph narrative summary of the lineup state.</summary>
    public string Narrative { get; init; } = string.Empty;
    /// <summary>
    /// Error results leave this at zero.
    /// </summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Leaves OrderedLineup empty and both counters at zero, so an error reads as a lineup with no
    /// trains.
    /// </summary>
    public static TrainLineupResult Error(string message) => new() { Success = false, ErrorMessage = message };
}

/// <summary>One row in a <see cref="TrainLineupResult"/>.</summary>
public record LineupEntry
{
    /// <summary>1-based rank in the lineup — 1 is top priority.</summary>
    public int Sequence { get; init; }

    /// <summary>
    /// Sequence carries the rank and Priority carries the readiness tier. Two entries can share a
    /// Priority but not a Sequence.
    /// </summary>
    public string Symbol { get; init; } = string.Empty;

    /// <summary>
    /// Lower is higher priority. Tiers (parked-depot=0 ... active=5) order by readiness
    /// per the architectural vision: trains that are tethered to a depot with idle
    /// resources are most actionable; in-flight trains are last because there&apos;s
    /// nothing the dispatcher can do about them right now.
    /// </summary>
    public int Priority { get; init; }

    /// <summary>
    /// Note about the train&apos;s current readiness — e.g. &quot;crew available, no power yet&quot;
    /// or &quot;crew booked (5h remaining), no power yet&quot;. Drives the dispatcher&apos;s next move.
    /// </summary>
    public string ReadinessNote { get; init; } = string.Empty;
}
