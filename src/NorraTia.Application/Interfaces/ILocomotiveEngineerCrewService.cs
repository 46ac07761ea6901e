using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Inputs the engineer NPC sees when evaluating a throttle decision. Pulled from sim
/// state by the calling layer (the player's per-tick wiring) and not constructed by
/// the engineer itself — keeps the engineer "just reads the cab like a real engineer"
/// rule honest.
/// </summary>
public record SignalObservation
{
    /// <summary>Signal's Id in the world (e.g. "SIG-CP-COB") or empty if not modeled.</summary>
    public string SignalId { get; init; } = string.Empty;

    /// <summary>"Red", "Yellow", "Green", "Approach" — anything the engineer would
    /// recognize from a real cab signal.</summary>
    public string Aspect { get; init; } = string.Empty;

    /// <summary>Direction this signal governs ("Counterpoint direction" style).</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Distance from the lead locomotive in feet, positive ahead.</summary>
    public double DistanceAheadFeet { get; init; }

    /// <summary>Optional speed maintained indication (Clear-Speed signal); null when
    /// the signal is fixed-aspect.</summary>
    public int? SpeedLimitIndicated { get; init; }

    /// <summary>Whether the signal is requesting an ACK ("Train Approach signal
    /// alarm" style). Doesn't gate the engineer's auto-decision, just informs the
    /// callout.</summary>
    public bool RequiresAcknowledgment { get; init; }
}

/// <summary>
/// Forward-facing waybill summary the crew chief reads aloud at dispatcher handoff.
/// Mirrors the relevant subset of <c>WaybillReconstructor.WaybillInfo</c> so the
/// calling layer can pre-bake a reconstructor result into the input — those types
/// are infrastructure-side, which the engineer doesn't reach into directly.
/// </summary>
public record CrewWaybill
{
    /// <summary>
    /// Every string here defaults to empty, never null, so readers can format a waybill without
    /// null checks.
    /// </summary>
    public string CarReportingMark { get; init; } = string.Empty;
    public string CarType { get; init; } = string.Empty;
    public string Commodity { get; init; } = string.Empty;
    public string Origin { get; init; } = string.Empty;
    public string Destination { get; init; } = string.Empty;
    public string Consignee { get; init; } = string.Empty;
    public string SpecialInstructions { get; init; } = string.Empty;
    /// <summary>
    /// Kept apart from Commodity so a hazmat car is flagged even when the commodity text is empty.
    /// </summary>
    public bool IsHazmat { get; init; }
    /// <summary>
    /// Set-out and pick-up are separate flags, and nothing here stops both being true for the same
    /// car.
    /// </summary>
    public bool SetOutAtNextStation { get; init; }
    public bool PickUpAtNextStation { get; init; }
}

/// <summary>
/// One member of the player's crew, as known by the engineer when deciding what to
/// sound and what to print on a callout. The engineer doesn't carry "the crew" as a
/// concept of its own — its inputs always include the crew it's operating with.
/// </summary>
public record CrewMemberInfo
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to Conductor, so a member built without an explicit role reads as a conductor
    /// rather than as an unset value.
    /// </summary>
    public NpcRole Role { get; init; } = NpcRole.Conductor;
    /// <summary>
    /// Set for the crew member the player controls.
    /// </summary>
    public bool IsPlayer { get; init; }
    /// <summary>
    /// Null when no shift end is known; HoursOnDuty still carries a value and defaults to zero.
    /// </summary>
    public DateTime? ShiftEnd { get; init; }
    public int HoursOnDuty { get; init; }
}

/// <summary>
/// Engineer NPC's decision for one tick of the locomotive sim. Read by the NPC's
/// chat layer to format a player-facing callout, and read by the player's per-tick
/// wiring to actually move the throttle once the feature flag flips.
/// </summary>
/// <remarks>
/// Two-pass call pattern: the player's per-tick wiring calls Think
/// directly for cadence (no LLM cost). The chat layer calls Think again per turn
/// for the "what's the engineer doing right now" wording. Both passes read the same
/// recentEvents / observation inputs so the result is stable across calls within
/// the same tick.
/// </remarks>
public record EngineerDecisionResult
{
    /// <summary>
    /// Defaults to false, so a result is only treated as successful when a producer sets this
    /// explicitly.
    /// </summary>
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>Engineer's one-line decision, derived from the action sequence
    /// (e.g. "smooth approach to Cobalt; throttle reduced and dynamic brake engaged").</summary>
    public string Decision { get; init; } = string.Empty;

    /// <summary>Engineer's reasoning, written from the engineer NPC's voice.
    /// Behind-the-scenes only — never read aloud to the player (the player doesn't
    /// have an engineer's eyes).</summary>
    public string Reasoning { get; init; } = string.Empty;

    /// <summary>
    /// Each target is nullable so a decision can leave a control untouched; null means no change
    /// requested, while zero is a real setting and moves the control to zero.
    /// </summary>
    public int? TargetThrottle { get; init; }
    public int? TargetDynamicBrake { get; init; }
    public int? TargetTrainBrakePsi { get; init; }
    public double? TargetSpeedMph { get; init; }

    /// <summary>
    /// These flags default to false, so a result built without setting them never sounds the horn,
    /// rings the bell or drops sand.
    /// </summary>
    public bool SoundHorn { get; init; }
    public bool ActivateBell { get; init; }
    public bool ActivateSander { get; init; }

    /// <summary>The player-visible "callout" wording — what shows up in the chat
    /// reply. Derived from a fixed table on (action mix, role) so the model
    /// presentation is cheap and predictable.</summary>
    public string Callout { get; init; } = string.Empty;

    /// <summary>Credits charged for this decision; the engineer service itself is
    /// credit-free, so this stays zero.</summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Builds a failed result with only Success and ErrorMessage set; targets stay null, flags
    /// false, and Decision, Reasoning and Callout stay empty, so callers must check Success before
    /// acting on any field.
    /// </summary>
    public static EngineerDecisionResult Error(string message)
        => new() { Success = false, ErrorMessage = message };
}
