using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Application-layer policy for the <see cref="EOperatingMode"/> lifecycle: what may legally follow
/// a mode. Pure and deterministic — no I/O, clock, or database — so the whole matrix is unit-testable.
/// </summary>
/// <remarks>
/// <para>
/// Any mode may follow any mode, so the only structurally-illegal transition is a
/// no-op: switching to the mode the train is already in.
/// </para>
/// </remarks>
public static class OperatingModeTransitionPolicy
{
    /// <summary>The verdict on a proposed mode transition.</summary>
    public readonly record struct TransitionRuling(bool IsLegal, string? Reason)
    {
        public static TransitionRuling Legal() => new(true, null);
        public static TransitionRuling Illegal(string reason) => new(false, reason);
    }

    /// <summary>
    /// Rules on moving a train from <paramref name="from"/> to <paramref name="to"/>. Any two distinct,
    /// recognised modes are a legal transition; the only refusal is a no-op (already in the target mode).
    /// </summary>
    public static TransitionRuling Evaluate(EOperatingMode from, EOperatingMode to)
    {
        // Checks only the target; an undefined source mode that differs from the target still
        // passes.
        if (!Enum.IsDefined(to))
        {
            return TransitionRuling.Illegal("Target mode is not a recognised operating mode.");
        }

        // Same-mode requests are refused so that no empty transition gets recorded.
        if (from == to)
        {
            return TransitionRuling.Illegal($"Train is already in {to} mode; no transition to record.");
        }

        return TransitionRuling.Legal();
    }
}
