namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// GCOR (Rule Book) Rule 9.1 aspect calculation for GCOR_8 systems (USA).
/// Implements the 8-aspect GCOR logic:
/// - Straight routes: next-signal-driven (Clear, Advance Approach, Approach Medium,
///   Approach Limited, Approach)
/// - Diverging routes: Medium Clear, Medium Approach, Limited Clear, and with 3+ heads
///   Slow Clear (15) / Slow Approach (15)
///
/// Multi-head enforcement: single-head signals (NumberOfHeads = 1) downgrade multi-lamp
/// aspects to Approach.
/// </summary>
public class GcorSignalAspectCalculator : ISignalAspectCalculator
{
    /// <summary>
    /// Identifies the rule set this calculator serves, matched as an exact string.
    /// </summary>
    public string SystemCode => "GCOR_8";

    /// <summary>
    /// The first matching override returns Stop. IsSafetyOverride is false only for the
    /// unlocked-route case, and a distant signal is exempt from that check.
    /// </summary>
    public SignalCalculationResult Calculate(SignalCalculationContext context)
    {
        // SAFETY OVERRIDES — immediate Stop, no rule lookup

        // Signal held by dispatcher
        if (context.IsSignalHeld)
        {
            return SignalCalculationResult.Stop("Signal held by dispatcher", isSafetyOverride: true);
        }

        // Block occupied
        if (context.IsBlockOccupied)
        {
            return SignalCalculationResult.Stop("Block occupied", isSafetyOverride: true);
        }

        // No route locked (distant signals excepted)
        if (!context.IsRouteLocked && !context.IsDistantSignal)
        {
            return SignalCalculationResult.Stop("No route locked through interlocking", isSafetyOverride: false);
        }

        // If no next signal defined, Stop (end of controlled territory)
        if (string.IsNullOrEmpty(context.NextSignalAspectCode))
        {
            return SignalCalculationResult.Stop(
                "No next signal (end of controlled territory)",
                isSafetyOverride: true);
        }

        // Upper-casing happens after the null/empty check, so it cannot throw here.
        var nextAspect = context.NextSignalAspectCode.ToUpperInvariant();

        // Diverging route logic (Rule 9.1.6, 9.1.7, 9.1.8)
        if (context.IsDivergingRoute)
        {
            // Diverging takes precedence over straight. The head-count checks inside decide
            // whether a multi-lamp aspect can be shown at all.
            return CalculateDivergingAspect(context, nextAspect);
        }

        // Straight route logic (Rule 9.1.1, 9.1.3, 9.1.4, 9.1.5)
        return CalculateStraightAspect(context, nextAspect);
    }

    /// <summary>
    /// Straight route. Restrictive next aspects (R, RY, FY, D, unknown) give Approach at 40. Y
    /// gives Advance Approach at 50, and RFG gives Approach Limited at 60.
    /// </summary>
    private SignalCalculationResult CalculateStraightAspect(
        SignalCalculationContext context, string nextAspect)
    {
        // The RG and RFY cases read NumberOfHeads. A value of 0 or 1 counts as single-head and
        // downgrades YG to Y.
        return nextAspect switch
        {
            // Next signal at Stop
            "R" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 40,
                Reason = "Next signal at Stop",
                RuleReference = "Rule 9.1.8"
            },

            // Next signal at Stop and Proceed
            "RY" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 40,
                Reason = "Next signal at Stop and Proceed",
                RuleReference = "Rule 9.1.8"
            },

            // Next signal at Restricting
            "FY" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 40,
                Reason = "Next signal at Restricting",
                RuleReference = "Rule 9.1.8"
            },

            // Next signal at Approach → Advance Approach
            "Y" => new SignalCalculationResult
            {
                AspectCode = "YY",
                AspectName = "Advance Approach",
                MaxSpeedMph = 50,
                Reason = "Next signal at Approach",
                RuleReference = "Rule 9.1.5"
            },

            // Next signal at Advance Approach → Clear
            "YY" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                MaxSpeedMph = null,
                Reason = "Next signal at Advance Approach",
                RuleReference = "Rule 9.1.1"
            },

            // Next signal at Approach Medium
            "YG" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                MaxSpeedMph = null,
                Reason = "Next signal at Approach Medium",
                RuleReference = "Rule 9.1.1"
            },

            // Next signal at Medium Clear
            "RG" => context.NumberOfHeads < 2
                ? new SignalCalculationResult
                {
                    AspectCode = "Y",
                    AspectName = "Approach",
                    MaxSpeedMph = 40,
                    Reason = "Next signal at Medium Clear (single-head downgrade)",
                    RuleReference = "Rule 9.1.8"
                }
                : new SignalCalculationResult
                {
                    AspectCode = "YG",
                    AspectName = "Approach Medium",
                    MaxSpeedMph = 40,
                    Reason = "Next signal at Medium Clear",
                    RuleReference = "Rule 9.1.4"
                },

            // Next signal at Medium Approach
            "RFY" => context.NumberOfHeads < 2
                ? new SignalCalculationResult
                {
                    AspectCode = "Y",
                    AspectName = "Approach",
                    MaxSpeedMph = 40,
                    Reason = "Next signal at Medium Approach (single-head downgrade)",
                    RuleReference = "Rule 9.1.8"
                }
                : new SignalCalculationResult
                {
                    AspectCode = "YG",
                    AspectName = "Approach Medium",
                    MaxSpeedMph = 40,
                    Reason = "Next signal at Medium Approach",
                    RuleReference = "Rule 9.1.4"
                },

            // Next signal at Limited Clear
            "RFG" => new SignalCalculationResult
            {
                AspectCode = "FG",
                AspectName = "Approach Limited",
                MaxSpeedMph = 60,
                Reason = "Next signal at Limited Clear",
                RuleReference = "Rule 9.1.2"
            },

            // Next signal at Approach Limited → Clear
            "FG" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                MaxSpeedMph = null,
                Reason = "Next signal at Approach Limited",
                RuleReference = "Rule 9.1.1"
            },

            // Next signal at Clear → Clear
            "G" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                MaxSpeedMph = null,
                Reason = "Next signal at Clear",
                RuleReference = "Rule 9.1.1"
            },

            // Next signal Dark — fail-safe to Approach
            "D" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 40,
                Reason = "Next signal Dark — fail-safe to Approach",
                IsSafetyOverride = true,
                RuleReference = "Rule 9.1.8 (fail-safe)"
            },

            // Unknown next aspect (manual/config error) — fail-safe to Approach
            _ => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 40,
                Reason = $"Unknown next signal aspect '{nextAspect}' — fail-safe to Approach",
                IsSafetyOverride = true,
                RuleReference = "Rule 9.1.8 (fail-safe)"
            }
        };
    }

    /// <summary>
    /// Head count is checked first: with fewer than two heads the result is always Approach at 40,
    /// whatever the next aspect.
    /// </summary>
    private SignalCalculationResult CalculateDivergingAspect(
        SignalCalculationContext context, string nextAspect)
    {
        // Single-head multi-head enforcement — diverging not possible without 2+ heads
        if (context.NumberOfHeads < 2)
        {
            // IsSafetyOverride is true here, unlike the normal diverging results, so callers can
            // tell a capability downgrade from a rule-based aspect.
            return new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 40,
                Reason = "Diverging route, single-head signal (limited aspect capability)",
                IsSafetyOverride = true,
                RuleReference = "Rule 9.1.8"
            };
        }

        // Slow diverging route: Slow Clear or Slow Approach
        if (context.NumberOfHeads >= 3 && context.DivergingSpeedClass == "Slow")
        {
            // Reached only with 3 or more heads and an exact "Slow" match. With two heads, a
            // "Slow" class falls through to the standard medium table at 30 mph.
            return CalculateSlowDivergingAspect(nextAspect);
        }

        // Standard diverging route downgrades (Rule 9.1.7)
        return nextAspect switch
        {
            // Next signal at Clear → downgrade to Medium Clear
            "G" => new SignalCalculationResult
            {
                AspectCode = "RG",
                AspectName = "Medium Clear",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Clear",
                RuleReference = "Rule 9.1.6"
            },

            // Next signal at Approach → downgrade to Medium Approach
            "Y" => new SignalCalculationResult
            {
                AspectCode = "RFY",
                AspectName = "Medium Approach",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Approach",
                RuleReference = "Rule 9.1.7"
            },

            // Next signal at Stop or Stop and Proceed → downgrade to Medium Approach
            "R" or "RY" => new SignalCalculationResult
            {
                AspectCode = "RFY",
                AspectName = "Medium Approach",
                MaxSpeedMph = 30,
                Reason = $"Diverging route, next signal at {(nextAspect == "R" ? "Stop" : "Stop and Proceed")}",
                RuleReference = "Rule 9.1.7"
            },

            // Next signal at Restricting → downgrade to Medium Approach
            "FY" => new SignalCalculationResult
            {
                AspectCode = "RFY",
                AspectName = "Medium Approach",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Restricting",
                RuleReference = "Rule 9.1.7"
            },

            // Next signal at Advance Approach → Medium Clear
            "YY" => new SignalCalculationResult
            {
                AspectCode = "RG",
                AspectName = "Medium Clear",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Advance Approach",
                RuleReference = "Rule 9.1.6"
            },

            // Next signal at Approach Medium → downgrade to Medium Clear
            "YG" => new SignalCalculationResult
            {
                AspectCode = "RG",
                AspectName = "Medium Clear",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Approach Medium",
                RuleReference = "Rule 9.1.6"
            },

            // Next signal at Medium Clear → Limited Clear
            "RG" => new SignalCalculationResult
            {
                AspectCode = "RFG",
                AspectName = "Limited Clear",
                MaxSpeedMph = 45,
                Reason = "Diverging route, next signal at Medium Clear",
                RuleReference = "Rule 9.1.3"
            },

            // Unknown (fail-safe to Medium Approach)
            _ => new SignalCalculationResult
            {
                AspectCode = "RFY",
                AspectName = "Medium Approach",
                MaxSpeedMph = 30,
                Reason = $"Diverging route, unknown next aspect '{nextAspect}' — fail-safe",
                IsSafetyOverride = true,
                RuleReference = "Rule 9.1.7 (fail-safe)"
            }
        };
    }

    /// <summary>
    /// All Slow results are 15 mph. Permissive next aspects give RRG2, and restrictive or unknown
    /// codes give RRY. Unknown codes also set IsSafetyOverride.
    /// </summary>
    private static SignalCalculationResult CalculateSlowDivergingAspect(string nextAspect)
    {
        // Rule 9.1.10: Slow Clear (15 mph)
        // Applies when next signal is Advance Approach (YY), Approach Medium (YG), Medium Clear (RG), Clear (G)
        return nextAspect switch
        {
            "YY" or "YG" or "RG" or "G" => new SignalCalculationResult
            {
                AspectCode = "RRG2",
                AspectName = "Slow Clear",
                MaxSpeedMph = 15,
                Reason = $"Slow diverging route, next signal permissive",
                RuleReference = "Rule 9.1.10"
            },

            // Rule 9.1.11: Slow Approach (15 mph)
            // Applies when next signal is Stop and Proceed (RY), Restricting (FY), Stop (R), Approach (Y)
            "RY" or "FY" or "R" or "Y" => new SignalCalculationResult
            {
                AspectCode = "RRY",
                AspectName = "Slow Approach",
                MaxSpeedMph = 15,
                Reason = "Slow diverging route, next signal restrictive",
                RuleReference = "Rule 9.1.11"
            },

            _ => new SignalCalculationResult
            {
                AspectCode = "RRY",
                AspectName = "Slow Approach",
                MaxSpeedMph = 15,
                Reason = $"Slow diverging route, unknown next aspect '{nextAspect}' — fail-safe",
                IsSafetyOverride = true,
                RuleReference = "Rule 9.1.11 (fail-safe)"
            }
        };
    }
}
