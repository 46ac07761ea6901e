/*
 * Computes the aspect and speed limit for a signal under the CROR rule set, from the state of its
 * block and route, its head count and the aspect of the next signal. Calculate applies ordered
 * Stop guards, upper-cases the next aspect, then picks either a straight table or a diverging
 * path. The diverging path checks the number of heads first and sends three-head signals with a
 * Slow diverging class to a separate table. Every branch returns a new result with a rule
 * reference. Unknown next aspects fall back to an Approach-type aspect flagged as a safety
 * override.
 */
namespace NorraTia.Application.Services.Signaling;

public class CrorSignalAspectCalculator : ISignalAspectCalculator
{
    public string SystemCode => "CROR";

    public SignalCalculationResult Calculate(SignalCalculationContext context)
    {
        // Dispatcher hold and block occupancy are checked first. Both return Stop with the safety
        // override set, before any route or next-signal data is read.
        if (context.IsSignalHeld)
            return SignalCalculationResult.Stop("Signal held by dispatcher", isSafetyOverride: true);

        if (context.IsBlockOccupied)
            return SignalCalculationResult.Stop("Block occupied", isSafetyOverride: true);

        // Only a non-distant signal with no locked route stops here, and this Stop is not marked
        // as a safety override.
        if (!context.IsRouteLocked && !context.IsDistantSignal)
            return SignalCalculationResult.Stop("No route locked through interlocking", isSafetyOverride: false);

        // A null or empty next aspect is read as the end of controlled territory and yields Stop.
        if (string.IsNullOrEmpty(context.NextSignalAspectCode))
            return SignalCalculationResult.Stop("No next signal (end of controlled territory)", isSafetyOverride: true);

        // Upper-casing lets input such as "rfr" match the table keys.
        var nextAspect = context.NextSignalAspectCode.ToUpperInvariant();

        if (context.IsDivergingRoute)
            return CalculateDivergingAspect(context, nextAspect);

        return CalculateStraightAspect(context, nextAspect);
    }

    /// <summary>
    /// Maps the next aspect to this signal's aspect on a straight route. Any Stop-type next aspect
    /// (RR, R, RFR or YFR) gives Approach at 30 mph, and Y or RY gives Advance Approach at 40 mph.
    /// Every other listed aspect gives Clear with no speed set. An unlisted code such as "Z" gives
    /// Approach at 30 mph with the safety override set.
    /// </summary>
    private SignalCalculationResult CalculateStraightAspect(SignalCalculationContext context, string nextAspect)
    {
        return nextAspect switch
        {
            "RR" or "R" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 30,
                Reason = "Next signal at Stop",
                RuleReference = "Rule 410"
            },
            "RFR" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 30,
                Reason = "Next signal at Stop and Proceed",
                RuleReference = "Rule 410"
            },
            "YFR" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 30,
                Reason = "Next signal at Restricting",
                RuleReference = "Rule 410"
            },
            "Y" => new SignalCalculationResult
            {
                AspectCode = "YY",
                AspectName = "Advance Approach",
                MaxSpeedMph = 40,
                Reason = "Next signal at Approach",
                RuleReference = "Rule 409"
            },
            "RY" => new SignalCalculationResult
            {
                AspectCode = "YY",
                AspectName = "Advance Approach",
                MaxSpeedMph = 40,
                Reason = "Next signal at Approach to Medium",
                RuleReference = "Rule 409"
            },
            "FY" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                Reason = "Next signal at Approach to Limited",
                RuleReference = "Rule 405"
            },
            "YY" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                Reason = "Next signal at Advance Approach",
                RuleReference = "Rule 405"
            },
            "RG" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                Reason = "Next signal at Clear to Medium",
                RuleReference = "Rule 405"
            },
            "RRG" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                Reason = "Next signal at Clear to Slow",
                RuleReference = "Rule 405"
            },

            "FG" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                Reason = "Next signal at Clear to Limited",
                RuleReference = "Rule 405"
            },
            "G" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                Reason = "Next signal at Clear",
                RuleReference = "Rule 405"
            },
            _ => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 30,
                Reason = $"Unknown next signal aspect '{nextAspect}' — fail-safe to Approach",
                IsSafetyOverride = true,
                RuleReference = "Rule 410 (fail-safe)"
            }
        };
    }

    /// <summary>
    /// Chooses by head count and diverging speed class before looking at the next aspect. With
    /// NumberOfHeads 1 the result is Approach at 30 mph with the override set, whatever the next
    /// signal shows. Three heads with class "Slow" go to the slow table. Two heads, or three with
    /// any other class, use the medium table below.
    /// </summary>
    private SignalCalculationResult CalculateDivergingAspect(SignalCalculationContext context, string nextAspect)
    {
        if (context.NumberOfHeads < 2)
            return new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 30,
                Reason = "Diverging route, single-head signal (limited aspect capability)",
                IsSafetyOverride = true,
                RuleReference = "Rule 410"
            };

        // This is an exact, case-sensitive string comparison, so "slow" or "SLOW" falls through to
        // the medium table.
        if (context.NumberOfHeads >= 3 && context.DivergingSpeedClass == "Slow")
            return CalculateSlowDivergingAspect(nextAspect);

        // Medium table: G or YY ahead gives Clear to Medium, and Y or any Stop-type aspect gives
        // Approach to Medium, all at 30 mph. RG ahead raises this signal to Clear to Limited at 45
        // mph. Any unlisted code, including YFR, RY, FY and FG, takes the fail-safe Approach to
        // Medium.
        return nextAspect switch
        {
            "G" => new SignalCalculationResult
            {
                AspectCode = "RG",
                AspectName = "Clear to Medium",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Clear",
                RuleReference = "Rule 407"
            },
            "Y" => new SignalCalculationResult
            {
                AspectCode = "RY",
                AspectName = "Approach to Medium",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Approach",
                RuleReference = "Rule 412"
            },
            "RR" or "R" => new SignalCalculationResult
            {
                AspectCode = "RY",
                AspectName = "Approach to Medium",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Stop",
                RuleReference = "Rule 412"
            },
            "RFR" => new SignalCalculationResult
            {
                AspectCode = "RY",
                AspectName = "Approach to Medium",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Stop and Proceed",
                RuleReference = "Rule 412"
            },
            "YY" => new SignalCalculationResult
            {
                AspectCode = "RG",
                AspectName = "Clear to Medium",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Advance Approach",
                RuleReference = "Rule 407"
            },
            "RG" => new SignalCalculationResult
            {
                AspectCode = "FG",
                AspectName = "Clear to Limited",
                MaxSpeedMph = 45,
                Reason = "Diverging route, next signal at Clear to Medium",
                RuleReference = "Rule 406"
            },
            _ => new SignalCalculationResult
            {
                AspectCode = "RY",
                AspectName = "Approach to Medium",
                MaxSpeedMph = 30,
                Reason = $"Diverging route, unknown next aspect '{nextAspect}' — fail-safe",
                IsSafetyOverride = true,
                RuleReference = "Rule 412 (fail-safe)"
            }
        };
    }

    /// <summary>
    /// Slow table: any permissive next aspect gives Clear to Slow at 15 mph, and any restrictive
    /// one gives Approach to Medium at 30 mph. Any other code, for example FY, takes Approach to
    /// Medium with the safety override set. Unlike the medium table, this table lists YG, RRG and
    /// YFR.
    /// </summary>
    private static SignalCalculationResult CalculateSlowDivergingAspect(string nextAspect)
    {
        return nextAspect switch
        {
            "YY" or "YG" or "RG" or "FG" or "RRG" or "G" => new SignalCalculationResult
            {
                AspectCode = "RRG",
                AspectName = "Clear to Slow",
                MaxSpeedMph = 15,
                Reason = "Slow diverging route, next signal permissive",
                RuleReference = "Rule 408"
            },
            "RR" or "RY" or "RFR" or "YFR" or "R" or "Y" => new SignalCalculationResult
            {
                AspectCode = "RY",
                AspectName = "Approach to Medium",
                MaxSpeedMph = 30,
                Reason = "Slow diverging route, next signal restrictive",
                RuleReference = "Rule 412"
            },
            _ => new SignalCalculationResult
            {
                AspectCode = "RY",
                AspectName = "Approach to Medium",
                MaxSpeedMph = 30,
                Reason = $"Slow diverging route, unknown next aspect '{nextAspect}' — fail-safe",
                IsSafetyOverride = true,
                RuleReference = "Rule 412 (fail-safe)"
            }
        };
    }
}
