namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Calculates signal aspects for NORAC Rule Book signals.
///
/// <para>
/// The aspect shown on a signal is driven by the aspect of the next signal, the route
/// (straight or diverging) and the number of heads the signal has. A signal with a single head
/// cannot display Approach Medium and steps down to Approach instead.
/// </para>
/// </summary>
public class NoracSignalAspectCalculator : ISignalAspectCalculator
{
    /// <summary>
    /// Identifies this calculator among the ISignalAspectCalculator implementations and must stay
    /// unique among them.
    /// </summary>
    public string SystemCode => "NORAC_12";

    /// <inheritdoc />
    public SignalCalculationResult Calculate(SignalCalculationContext context)
    {
        // Rule 292: Stop is ALWAYS highest priority

        if (context.IsSignalHeld) 
            return SignalCalculationResult.Stop("Signal held by dispatcher", isSafetyOverride: true);

        // The checks are ordered so that a dispatcher hold is reported ahead of occupancy. When
        // both hold, the Reason names the hold. Reordering would change the Reason but not the
        // Stop aspect.
        if (context.IsBlockOccupied) 
            return SignalCalculationResult.Stop("Block occupied", isSafetyOverride: true);

        // A distant signal skips the route-locking requirement, so it can clear with no route
        // locked. This result is the only Stop that is not flagged as a safety override. It is a
        // normal "no route" condition, not a protective fallback.
        if (!context.IsRouteLocked && !context.IsDistantSignal) 
            return SignalCalculationResult.Stop("No route locked through interlocking", isSafetyOverride: false);

        // Null and empty next codes both land here. Past this check NextSignalAspectCode is known
        // to be non-empty, so the later ToUpperInvariant call cannot see null.
        if (string.IsNullOrEmpty(context.NextSignalAspectCode)) 
            return SignalCalculationResult.Stop("No next signal (end of controlled territory)", isSafetyOverride: true);

        // Comparison is case-insensitive because the code is upper-cased once here. Both switches
        // and the second-next check therefore only need upper-case patterns. For example, "yg"
        // from a caller matches the "YG" arm.
        var nextAspect = context.NextSignalAspectCode.ToUpperInvariant();

        // Only the diverging path considers three heads. The straight path distinguishes just one
        // head from two or more.
        return context.IsDivergingRoute 
            ? CalculateDivergingAspect(context, nextAspect) 
            : CalculateStraightAspect(context, nextAspect);
    }

    /// <summary>
    /// Calculate aspect for straight-through movement.
    /// This drives the aspect shown on the current signal based on the next signal's aspect.
    /// </summary>
    private SignalCalculationResult CalculateStraightAspect(SignalCalculationContext context, string nextAspect)
    {
        // Any upper-cased code not listed falls to the final arm, which shows Approach. An
        // unrecognised input therefore never produces Clear. Every restrictive next aspect ("R",
        // "RR", "RY", "FY", "FG") maps to Approach at 30 MPH.
        return nextAspect switch
        {
            // Next signal at Stop -> show Approach (30 MPH)
            "RR" or "R" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 30,
                Reason = "Next signal at Stop",
                RuleReference = "Rule 285"
            },

            // Next signal at Stop and Proceed -> show Approach
            "RY" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 30,
                Reason = "Next signal at Stop and Proceed",
                RuleReference = "Rule 285"
            },

            // Next signal at Restricting -> show Approach
            "FY" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 30,
                Reason = "Next signal at Restricting",
                RuleReference = "Rule 285"
            },

            // Next signal at Approach -> show Approach Medium (45 MPH) with downgrade check
            "Y" => CalculateForNextApproach(context),

            // Next signal at Medium Approach -> show Approach Medium (45 MPH)
            // With downgrade to Approach if only 1 head
            "GY" => context.NumberOfHeads >= 2 
                ? new SignalCalculationResult
                {
                    AspectCode = "YG",
                    AspectName = "Approach Medium",
                    MaxSpeedMph = 45,
                    Reason = "Next signal at Medium Approach",
                    RuleReference = "Rule 282"
                }
                : new SignalCalculationResult
                {
                    AspectCode = "Y",
                    AspectName = "Approach",
                    MaxSpeedMph = 30,
                    Reason = "Next signal at Medium Approach (single-head downgrade)",
                    RuleReference = "Rule 285"
                },

            // Next signal at Cab Speed -> show Approach
            "FG" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 30,
                Reason = "Next signal at Cab Speed",
                RuleReference = "Rule 285"
            },

            // Next signal at Advance Approach -> show Clear
            "YY" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                MaxSpeedMph = null,
                Reason = "Next signal at Advance Approach",
                RuleReference = "Rule 281"
            },

            // Next signal at Approach Medium -> show Clear
            "YG" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                MaxSpeedMph = null,
                Reason = "Next signal at Approach Medium",
                RuleReference = "Rule 281"
            },

            // Next signal at Medium Clear -> show Approach Medium (45 MPH)
            // With downgrade to Approach if only 1 head
            "FYG" => context.NumberOfHeads >= 2 
                ? new SignalCalculationResult
                {
                    AspectCode = "YG",
                    AspectName = "Approach Medium",
                    MaxSpeedMph = 45,
                    Reason = "Next signal at Medium Clear",
                    RuleReference = "Rule 282"
                }
                : new SignalCalculationResult
                {
                    AspectCode = "Y",
                    AspectName = "Approach",
                    MaxSpeedMph = 30,
                    Reason = "Next signal at Medium Clear (single-head downgrade)",
                    RuleReference = "Rule 285"
                },

            // Next signal at Medium Approach Medium -> show Approach Medium (45 MPH)
            // With downgrade to Approach if only 1 head
            "GYG" => context.NumberOfHeads >= 2 
                ? new SignalCalculationResult
                {
                    AspectCode = "YG",
                    AspectName = "Approach Medium",
                    MaxSpeedMph = 45,
                    Reason = "Next signal at Medium Approach Medium",
                    RuleReference = "Rule 282"
                }
                : new SignalCalculationResult
                {
                    AspectCode = "Y",
                    AspectName = "Approach",
                    MaxSpeedMph = 30,
                    Reason = "Next signal at Medium Approach Medium (single-head downgrade)",
                    RuleReference = "Rule 285"
                },

            // Next signal at Advance Approach Medium -> show Clear
            "YYG" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                MaxSpeedMph = null,
                Reason = "Next signal at Advance Approach Medium",
                RuleReference = "Rule 281"
            },

            // Next signal at Clear -> show Clear
            "G" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Clear",
                MaxSpeedMph = null,
                Reason = "Next signal at Clear",
                RuleReference = "Rule 281"
            },

            // Unknown - fail-safe to Approach
            _ => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 30,
                Reason = $"Unknown next signal aspect '{nextAspect}' — fail-safe to Approach",
                IsSafetyOverride = true,
                RuleReference = "Rule 285 (fail-safe)"
            }
        };
    }

    /// <summary>
    /// Calculate what aspect to show when next signal is at Approach.
    /// </summary>
    private SignalCalculationResult CalculateForNextApproach(SignalCalculationContext context)
    {
        // For signals with 2+ heads, show Approach Medium when Approach is received
        if (context.NumberOfHeads >= 2) 
        {
            // Reached only when the next signal shows "Y" on a straight route. A signal with two
            // or more heads always gets Approach Medium here, and the second-next aspect is never
            // consulted.
            return new SignalCalculationResult
                {
                    AspectCode = "YG",
                    AspectName = "Approach Medium",
                    MaxSpeedMph = 45,
                    Reason = "Next signal at Approach (2+ heads available)",
                    RuleReference = "Rule 282"
                };
        }

        // For single-head signals, we can only show aspects we have,
        // so the required aspect is stepped down to Approach.
        if (!string.IsNullOrEmpty(context.SecondNextSignalAspectCode))
        {
            // Upper-cased so the pattern below matches regardless of the caller's casing. A null
            // or empty second-next code skips this block and falls through to the general
            // single-head result.
            var secondNext = context.SecondNextSignalAspectCode.ToUpperInvariant();
            // If second-next is also restrictive, we can't show Approach Medium
            if (secondNext is "R" or "RR" or "RY" or "FY")
            {
                // This result and the one below both show Approach at 30 MPH. The second-next
                // aspect only changes the Reason text, not the displayed aspect or speed.
                return new SignalCalculationResult
                {
                    AspectCode = "Y",
                    AspectName = "Approach",
                    MaxSpeedMph = 30,
                    Reason = "Next signal at Approach, second next also restrictive (single-head)",
                    RuleReference = "Rule 285"
                };
            }
        }

        // Covers a single-head signal whose second-next aspect is missing, empty or not
        // restrictive. The signal still steps down to Approach because it cannot display "YG".
        return new SignalCalculationResult
        {
            AspectCode = "Y",
            AspectName = "Approach",
            MaxSpeedMph = 30,
            Reason = "Next signal at Approach (single-head, cannot display Approach Medium)",
            RuleReference = "Rule 285"
        };
    }

    /// <summary>
    /// Calculate aspect for diverging route (turnout, crossover, interchange).
    /// Diverging routes have restricted approach speed per Rule 283-284.
    /// </summary>
    private SignalCalculationResult CalculateDivergingAspect(SignalCalculationContext context, string nextAspect)
    {
        // Diverging aspects need at least 2 heads
        if (context.NumberOfHeads < 2)
        {
            // This check runs before the switch, so a single-head diverging signal gets Approach
            // whatever the next aspect is, including unknown codes. It is flagged as a safety
            // override, unlike the ordinary straight-route Approach results.
            return new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Approach",
                MaxSpeedMph = 30,
                Reason = "Diverging route, single-head signal (limited aspect capability)",
                IsSafetyOverride = true,
                RuleReference = "Rule 285"
            };
        }
        
        // Every arm here limits speed: Medium Clear is 45 MPH and everything else is 30 MPH. A
        // diverging route never yields Clear with a null MaxSpeedMph.
        return nextAspect switch
        {
            // Next signal at Clear -> show Medium Clear (45 MPH)
            "G" => new SignalCalculationResult
            {
                AspectCode = "FYG",
                AspectName = "Medium Clear",
                MaxSpeedMph = 45,
                Reason = "Diverging route, next signal at Clear",
                RuleReference = "Rule 283"
            },

            // Next signal at Approach Medium -> show Medium Approach Medium (30 MPH),
            // or Medium Approach with fewer than 3 heads
            "YG" => context.NumberOfHeads >= 3 
                ? new SignalCalculationResult
                {
                    AspectCode = "GYG",
                    AspectName = "Medium Approach Medium",
                    MaxSpeedMph = 30,
                    Reason = "Diverging route, next signal at Approach Medium (3-head)",
                    RuleReference = "Rule 283A"
                }
                : new SignalCalculationResult
                {
                    AspectCode = "GY",
                    AspectName = "Medium Approach",
                    MaxSpeedMph = 30,
                    Reason = "Diverging route, next signal at Approach Medium (2-head downgrade)",
                    RuleReference = "Rule 284"
                },

            // Next signal at Approach -> show Medium Approach (30 MPH)
            "Y" => new SignalCalculationResult
            {
                AspectCode = "GY",
                AspectName = "Medium Approach",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Approach",
                RuleReference = "Rule 284"
            },

            // Next signal at Stop -> show Medium Approach
            "RR" or "R" => new SignalCalculationResult
            {
                AspectCode = "GY",
                AspectName = "Medium Approach",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Stop",
                RuleReference = "Rule 284"
            },

            // Next signal at Stop and Proceed -> show Medium Approach
            "RY" => new SignalCalculationResult
            {
                AspectCode = "GY",
                AspectName = "Medium Approach",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Stop and Proceed",
                RuleReference = "Rule 284"
            },

            // Next signal at Restricting -> show Medium Approach
            "FY" => new SignalCalculationResult
            {
                AspectCode = "GY",
                AspectName = "Medium Approach",
                MaxSpeedMph = 30,
                Reason = "Diverging route, next signal at Restricting",
                RuleReference = "Rule 284"
            },

            // Next signal at Advance Approach -> show Medium Clear
            "YY" => new SignalCalculationResult
            {
                AspectCode = "FYG",
                AspectName = "Medium Clear",
                MaxSpeedMph = 45,
                Reason = "Diverging route, next signal at Advance Approach",
                RuleReference = "Rule 283"
            },

            // Next signal at Medium Clear -> show Medium Clear
            "FYG" => new SignalCalculationResult
            {
                AspectCode = "FYG",
                AspectName = "Medium Clear",
                MaxSpeedMph = 45,
                Reason = "Diverging route, next signal at Medium Clear",
                RuleReference = "Rule 283"
            },

            // Unknown - fail-safe to Medium Approach
            _ => new SignalCalculationResult
            {
                AspectCode = "GY",
                AspectName = "Medium Approach",
                MaxSpeedMph = 30,
                Reason = $"Diverging route, unknown next aspect '{nextAspect}' — fail-safe",
                IsSafetyOverride = true,
                RuleReference = "Rule 284 (fail-safe)"
            }
        };
    }
}
