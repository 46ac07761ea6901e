/*
 * Computes the aspect a British four-aspect signal shows from the state of its section, its route
 * and the aspect of the next signal ahead. Calculate runs ordered guards that force Stop,
 * upper-cases the next aspect, then hands it to one of two lookup tables depending on whether a
 * diverging route is set. Each table returns a new result with the aspect, a reason and a rule
 * reference. Next aspects the tables do not know fall back to Yellow, flagged as a safety
 * override.
 */
namespace NorraTia.Application.Services.Signaling;

public class BritishSignalAspectCalculator : ISignalAspectCalculator
{
    /// <summary>
    /// Identifies the signaling system this calculator handles; the aspect codes it reads and
    /// returns are the short codes used in both switch tables.
    /// </summary>
    public string SystemCode => "BR_4ASPECT";

    public SignalCalculationResult Calculate(SignalCalculationContext context)
    {
        // The guards run from most to least authoritative. A signaller hold or an occupied section
        // returns Stop before any route or next-signal data is read, so these two win even when
        // the line ahead is clear.
        if (context.IsSignalHeld)
            return SignalCalculationResult.Stop("Signal held by signaller", isSafetyOverride: true);

        if (context.IsBlockOccupied)
            return SignalCalculationResult.Stop("Section occupied", isSafetyOverride: true);

        // A distant signal skips the route-locked check. For any other signal with no locked route
        // this is the only Stop that is not flagged as a safety override.
        if (!context.IsRouteLocked && !context.IsDistantSignal)
            return SignalCalculationResult.Stop("No route set through junction", isSafetyOverride: false);

        if (string.IsNullOrEmpty(context.NextSignalAspectCode))
            return SignalCalculationResult.Stop("No next signal (buffer stop or end of line)", isSafetyOverride: true);

        // Upper-casing lets lower-case input such as "yy" match the table keys.
        var nextAspect = context.NextSignalAspectCode.ToUpperInvariant();

        if (context.IsDivergingRoute)
            return CalculateDivergingAspect(nextAspect);

        return CalculateStraightAspect(context, nextAspect);
    }

    /// <summary>
    /// Steps the aspect one level less restrictive than the next signal: R gives Y, Y gives YY, YY
    /// gives G, and G stays G. The flashing sequence steps FY to FYY and FYY to FG, and FG returns
    /// to steady G. A next signal showing SUB is treated like Red.
    /// </summary>
    private SignalCalculationResult CalculateStraightAspect(SignalCalculationContext context, string nextAspect)
    {
        return nextAspect switch
        {
            "R" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Yellow (Caution)",
                Reason = "Next signal at Red",
                RuleReference = "T3.3"
            },
            "Y" => new SignalCalculationResult
            {
                AspectCode = "YY",
                AspectName = "Double Yellow (Preliminary Caution)",
                Reason = "Next signal at Yellow",
                RuleReference = "T3.2"
            },
            "YY" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Green (Clear)",
                Reason = "Next signal at Double Yellow",
                RuleReference = "T3.1"
            },
            "G" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Green (Clear)",
                Reason = "Next signal at Green",
                RuleReference = "T3.1"
            },
            "FY" => new SignalCalculationResult
            {
                AspectCode = "FYY",
                AspectName = "Flashing Double Yellow",
                Reason = "Next signal at Flashing Yellow (extended braking)",
                RuleReference = "T3.6"
            },
            "FYY" => new SignalCalculationResult
            {
                AspectCode = "FG",
                AspectName = "Flashing Green",
                Reason = "Next signal at Flashing Double Yellow (extended braking)",
                RuleReference = "T3.5"
            },

            "FG" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Green (Clear)",
                Reason = "Next signal at Flashing Green",
                RuleReference = "T3.1"
            },
            "SUB" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Yellow (Caution)",
                Reason = "Next signal showing Subsidiary aspect",
                RuleReference = "T3.3"
            },
            _ => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Yellow (Caution)",
                Reason = $"Unknown next signal aspect '{nextAspect}' — fail-safe to Caution",
                IsSafetyOverride = true,
                RuleReference = "T3.3 (fail-safe)"
            }
        };
    }

    /// <summary>
    /// On a diverging route the result never rises above YY. Any permissive next aspect gives YY
    /// and any restrictive one gives Y, and both note the feather indicator in the reason. An
    /// unlisted code such as "X" gives Y with the safety override set.
    /// </summary>
    private static SignalCalculationResult CalculateDivergingAspect(string nextAspect)
    {
        return nextAspect switch
        {
            "YY" or "FG" or "FYY" or "G" => new SignalCalculationResult
            {
                AspectCode = "YY",
                AspectName = "Double Yellow (Preliminary Caution)",
                Reason = "Diverging route set — feather indicator displayed",
                RuleReference = "T3.2 (junction)"
            },
            "FY" or "SUB" or "R" or "Y" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Yellow (Caution)",
                Reason = "Diverging route set, next signal restrictive — feather indicator displayed",
                RuleReference = "T3.3 (junction)"
            },
            _ => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Yellow (Caution)",
                Reason = $"Diverging route, unknown next aspect '{nextAspect}' — fail-safe",
                IsSafetyOverride = true,
                RuleReference = "T3.3 (fail-safe)"
            }
        };
    }
}
