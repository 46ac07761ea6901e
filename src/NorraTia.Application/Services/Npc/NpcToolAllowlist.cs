using System.Collections.Generic;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Npc;

/// <summary>
/// Canonical tool allow-list resolution.
///
/// Resolves a set of approved tool names per NpcRole.
///
/// Always-available tools (every role): the observation tool set +
/// send_radio_message + request_clarification. These live above the
/// role-specific allow-list and are not included in <see cref="ForRole"/>.
/// </summary>
public static class NpcToolAllowlist
{
    /// <summary>
    /// The always-available observation tool set + send_radio_message + request_clarification.
    /// Available to EVERY role regardless of catalog assignment.
    /// </summary>
    public static readonly IReadOnlySet<string> AlwaysAvailableTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "get_current_time",
        "read_session_context",
        "query_layout_state",
        "send_radio_message",
        "request_clarification",
        "log_observation",
    };

    /// <summary>
    /// Canonical tool allow-list per NpcRole. Roles not enumerated below return an
    /// empty set (safe-by-default — a new role landing without a catalog update
    /// gets no role-specific tools until its allow-list is updated).
    /// </summary>
    public static IReadOnlySet<string> ForRole(NpcRole role) => role switch
    {
        // Dispatcher: territory-decision tools.
        NpcRole.Dispatcher or NpcRole.TrainDispatcher or NpcRole.YardDispatcher
            => Set("set_signal", "set_route", "issue_track_warrant", "issue_train_order", "set_meet"),
        // InterlockingTower: turnout / signal / route controls.
        NpcRole.InterlockingTower
            => Set("set_signal", "throw_turnout", "set_route", "set_interlocking"),
        // Switchman + LocalRunSwitchman: yard / local-service tools.
        NpcRole.Switchman or NpcRole.LocalRunSwitchman
            => Set("throw_turnout", "couple_cars", "uncouple_cars", "set_handbrake"),
        // Yardmaster (classification supervision) + classification authority roles.
        NpcRole.YardmasterTower or NpcRole.ClassificationSupervisor or NpcRole.ClassificationManager
            => Set("classify_cars", "assign_track", "build_consist", "release_consist"),
        // Engineer: move-control tools.
        NpcRole.Engineer
            => Set("set_throttle", "apply_brake", "sound_horn", "set_reverser"),
        // Conductor (main train crew) + Freight Train Crew Conductor.
        NpcRole.Conductor or NpcRole.FreightTrainCrewConductor
            => Set("review_waybill", "flag_discrepancy", "accept_cars", "reject_cars"),
        // Mechanic + Running Repair: equipment-action tools.
        NpcRole.Mechanic or NpcRole.RunningRepairMechanic
            => Set("inspect_equipment", "tag_bad_order", "clear_bad_order", "record_repair"),
        // Trainmaster: crew-management tools.
        NpcRole.Trainmaster
            => Set("assign_crew", "review_performance", "record_discipline"),
        // Default — no role-specific tools (the role is observation-only or has no
        // agent binding yet).
        _ => Set(),
    };

    /// <summary>Builds a <see cref="StringComparer.Ordinal"/> hash set from literals.</summary>
    private static IReadOnlySet<string> Set(params string[] tools)
        => new HashSet<string>(tools, StringComparer.Ordinal);
}
