/*
 * Builds the fixed seven-step sequence for a switching move, and only the conductor walk's
 * duration depends on the intent. Every call returns a new array with the same ids in the same
 * order. The two uncouple steps have AutoAdvance false and a tap PlayerAction, so
 * InstantProcedureStack pauses on them for an acknowledgement unless it runs in Arcade mode. The
 * other steps wait out their DurationSeconds.
 */
using NorraTia.Domain.ValueObjects.RailCommand;

namespace NorraTia.Application.Services.Procedures;

/// <summary>
/// Composes a sim-layer step list for a ResolvedMovementIntent. Pure function.
/// </summary>
public static class SwitchMoveProcedureBuilder
{
    /// <summary>
    /// Walk time is this fixed base plus PerCarWalkSeconds for each car; BuildSwitch adds them up.
    /// </summary>
    private const int BaseWalkSeconds = 30;
    private const int PerCarWalkSeconds = 30;

    public static IReadOnlyList<ProcedureStep> BuildSwitch(ResolvedMovementIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // An empty AssetIds still counts as one car, so the walk is never the base alone: 0 or 1
        // assets give 30 + 30 = 60 seconds, and 3 assets give 30 + 90 = 120.
        int carCount = Math.Max(1, intent.AssetIds.Count);
        int walkSeconds = BaseWalkSeconds + carCount * PerCarWalkSeconds;

        // The stack walks this array from front to back, so the order here is the order of play;
        // ArcadeSkip is true on every step except the two uncouples.
        return new[]
        {
            new ProcedureStep(
                Id: "conductor-walk",
                Label: $"Conductor walks to {carCount} car(s) from rear",
                DurationSeconds: walkSeconds,
                ArcadeSkip: true,
                AutoAdvance: true,
                Narrative: "Conductor walks alongside consist counting cars; radio check at the cut point."),
            new ProcedureStep(
                Id: "uncouple-rear",
                Label: "Uncouple at cut point",
                DurationSeconds: 30,
                ArcadeSkip: false,
                AutoAdvance: false,
                Narrative: "Pull the cut lever between cars; verify uncouple visually.",
                PlayerAction: new ProcedurePlayerAction("tap", "Pull pin")),
            new ProcedureStep(
                Id: "shove",
                Label: "Shove cut to spot",
                DurationSeconds: 60,
                ArcadeSkip: true,
                AutoAdvance: true,
                Narrative: "Shove the cut into the destination track; stop at the joint."),
            new ProcedureStep(
                Id: "uncouple-cut",
                Label: "Uncouple cut from train",
                DurationSeconds: 20,
                ArcadeSkip: false,
                AutoAdvance: false,
                Narrative: "Pull the cut lever at the new joint; verify uncouple visually.",
                PlayerAction: new ProcedurePlayerAction("tap", "Pull pin")),
            new ProcedureStep(
                Id: "pull-clear",
                Label: "Pull head end clear of switch",
                DurationSeconds: 30,
                ArcadeSkip: true,
                AutoAdvance: true,
                Narrative: "Move forward until the rear of the cut clears the switch points."),
            new ProcedureStep(
                Id: "brake-test",
                Label: "Set & release brake test",
                DurationSeconds: 45,
                ArcadeSkip: true,
                AutoAdvance: true,
                Narrative: "Conductor sets brakes, engineer releases; radio confirms."),
            new ProcedureStep(
                Id: "depart",
                Label: "Highball — depart",
                DurationSeconds: 5,
                ArcadeSkip: true,
                AutoAdvance: true,
                Narrative: "Train departs the work area."),
        };
    }
}
