using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Safety;

/// <summary>
/// Pure, stateless arbiter that resolves a contested throttle across the operator's
/// request, automation, and safety appliers. Dependency-free and deterministic — every
/// input arrives as a parameter — so it is unit-testable without fixtures or a clock.
/// </summary>
public sealed class ThrottleArbitrator
{
    /// <summary>
    /// Resolves the requested throttle against the train's current telemetry snapshot.
    /// A Safety request always wins; otherwise the most restrictive eligible request binds.
    /// </summary>
    public ThrottleArbitrationResult Resolve(
        TrainThrottleState state,
        IReadOnlyList<ThrottleRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);

        // 1. Absolute interlock — a Safety request bypasses the hierarchy entirely.
        //    The most restrictive Safety request wins; IsHardStop is echoed so
        //    downstream translation can run the independent emergency-brake pipe to 0.
        ThrottleRequest? safetyRequest = null;
        foreach (var request in requests)
        {
            if (request.Origin != EThrottleAuthority.Safety)
                continue;

            // A hard stop counts as 0 whatever its requested value, so it beats any other Safety
            // request; on a tie the first one in list order is kept.
            if (safetyRequest is null || SafetyEffectiveValue(request) < SafetyEffectiveValue(safetyRequest.Value))
                safetyRequest = request;
        }

        if (safetyRequest is { } winningSafety)
        {
            return new ThrottleArbitrationResult(
                EffectiveThrottle: SafetyEffectiveValue(winningSafety),
                WinningOrigin: EThrottleAuthority.Safety,
                Reason: ThrottleArbitrationReason.SafetyAbsolute,
                IsHardStop: winningSafety.IsHardStop);
        }

        // 2. Non-Safety evaluation against the current throttle.
        var previousThrottle = Clamp(state.CurrentThrottle);
        // Safety requests cannot reach this loop because any Safety request returned above.
        var candidates = new List<Candidate>(requests.Count);
        var sawAutomationRequest = false;

        foreach (var request in requests)
        {
            // Negative requests are floored at 0 before comparison, so -5 against a current 0
            // counts as restrictive rather than an upgrade.
            var requested = Clamp(request.RequestedThrottle);

            // Equal counts as restrictive, so any origin may hold the current throttle without
            // authority, e.g. current 40 and request 40 yields a candidate at 40.
            if (requested <= previousThrottle)
            {
                // 动力锁死机制 — most restrictive wins, irrespective of origin.
                candidates.Add(new Candidate(
                    requested, request.Origin, ThrottleArbitrationReason.MostRestrictiveWins));
                continue;
            }

            // requested > previousThrottle. Only an upgrade is evaluated here.
            if (request.Origin == state.ControllingOrigin)
            {
                // 原始指令绝对优先 — the current controller keeps authority.
                candidates.Add(new Candidate(
                    requested, request.Origin, ThrottleArbitrationReason.NormalControl));
            }
            else if (request.Origin == EThrottleAuthority.Operator && state.IsAutomationControlled)
            {
                // An operator upgrade over automation is admitted only on a positive grade with
                // falling speed; on flat track or while speed holds, automation keeps authority.
                if (state.IsUpgradeStalling)
                {
                    // 操作员优先级重置 — a stalling automation climb yields to the operator.
                    candidates.Add(new Candidate(
                        requested, EThrottleAuthority.Operator, ThrottleArbitrationReason.UpgradeStallOverride));
                }
                else
                {
                    // The flag only picks the hold reason when no candidate survives; it never
                    // adds a candidate, so a blocked operator climb cannot raise the throttle.
                    sawAutomationRequest = true;
                }
            }
            // Any other out-of-authority climb — a non-controlling Automation request, or an
            // Operator climb while another origin retains control — is suppressed: it can
            // never beat the controlling origin, so it carries no information and is not
            // represented as a candidate.
        }

        if (candidates.Count == 0)
        {
            // 无越权 — no contender engaged, so the train holds. An operator climb blocked
            // by automation control attributes the hold to AuthorityMaintained.
            var reason = sawAutomationRequest
                ? ThrottleArbitrationReason.AuthorityMaintained
                : ThrottleArbitrationReason.MostRestrictiveWins;
            // With no eligible candidate the throttle stays at the clamped current value and
            // credit stays with the controlling origin, even when requests is empty.
            return new ThrottleArbitrationResult(previousThrottle, state.ControllingOrigin, reason);
        }

        // Resolve the binding candidate: the lowest value wins; ties break towards the
        // origin with the lower authority value.
        var winner = candidates[0];
        foreach (var candidate in candidates)
        {
            // Ties compare the enum's underlying values, so reordering EThrottleAuthority members
            // changes which origin is reported for equal throttles.
            if (candidate.Value < winner.Value ||
                (candidate.Value == winner.Value && candidate.Origin < winner.Origin))
                winner = candidate;
        }

        return new ThrottleArbitrationResult(winner.Value, winner.Origin, winner.Reason);
    }

    /// <summary>
    /// Binding value of a Safety request: the hard stop floors the train at zero, while a
    /// non-hard-stop Safety request uses its clamped requested throttle.
    /// </summary>
    private static int SafetyEffectiveValue(ThrottleRequest request) =>
        request.IsHardStop ? 0 : Clamp(request.RequestedThrottle);

    /// <summary>Clamps a throttle value to the floor of zero.</summary>
    private static int Clamp(int throttle) => throttle < 0 ? 0 : throttle;

    private readonly record struct Candidate(int Value, EThrottleAuthority Origin, ThrottleArbitrationReason Reason);
}
