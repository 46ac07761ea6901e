namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Dutch ATB (Automatische Treinbeïnvloeding / Automatic Train Protection)
/// signaling logic. Block-based signaling with red, yellow and green aspects
/// plus flashing variants.
///
/// Dutch ATB block logic:
/// - Block occupied → R (no forward movement)
/// - Next signal at Stop → Y (reduce speed to next signal)
/// - Next signal at Yellow → FG (flashing green)
/// - Next signal clear → G
/// - Diverging route → Y (with speed indicator) or FY (flashing yellow)
///
/// This implementation checks IsSignalHeld, IsBlockOccupied, IsRouteLocked,
/// IsDistantSignal and IsDivergingRoute together with the next signal's aspect.
/// </summary>
public class DutchAtbSignalAspectCalculator : ISignalAspectCalculator
{
    /// <summary>
    /// Identifies the rule set this calculator serves; the code only compares it as an exact
    /// string, so a change of value moves every signal configured with the old code onto another
    /// calculator or onto none.
    /// </summary>
    public string SystemCode => "NS_ATB";

    /// <summary>
    /// The checks run from held, to occupied, to no route, to no next aspect, and the first match
    /// returns Stop. Hold and occupancy therefore beat everything, including a distant signal.
    /// </summary>
    public SignalCalculationResult Calculate(SignalCalculationContext context)
    {
        // SAFETY OVERRIDES — same R semantics as all systems

        // 1. Signal held by the dispatcher
        if (context.IsSignalHeld)
        {
            return new SignalCalculationResult
            {
                AspectCode = "R",
                AspectName = "Stop (Rood)",
                MaxSpeedMph = 0,
                Reason = "Sein vastgehouden (signal held by treindienstleider)",
                IsSafetyOverride = true,
                RuleReference = "AR Art. 12"
            };
        }

        // 2. Block occupied
        if (context.IsBlockOccupied)
        {
            return new SignalCalculationResult
            {
                AspectCode = "R",
                AspectName = "Stop (Rood)",
                MaxSpeedMph = 0,
                Reason = "Bloksectie bezet (section occupied)",
                IsSafetyOverride = true,
                RuleReference = "AR Art. 12"
            };
        }

        // 3. No route set (interlocking route not established)
        if (!context.IsRouteLocked && !context.IsDistantSignal)
        {
            // A distant signal gets past this check without a locked route. Only this Stop has
            // IsSafetyOverride false, which sets "no route set" apart from the hard overrides.
            return new SignalCalculationResult
            {
                AspectCode = "R",
                AspectName = "Stop (Rood)",
                MaxSpeedMph = 0,
                Reason = "Geen rijweg ingesteld (no route set)",
                IsSafetyOverride = false,
                RuleReference = "AR Art. 12"
            };
        }

        // 4. No next signal
        if (string.IsNullOrEmpty(context.NextSignalAspectCode))
        {
            // A null or empty next aspect gives Stop before ToUpperInvariant runs, so the
            // following line never dereferences null.
            return new SignalCalculationResult
            {
                AspectCode = "R",
                AspectName = "Stop (Rood)",
                MaxSpeedMph = 0,
                Reason = "Geen volgend sein (no next signal)",
                IsSafetyOverride = true,
                RuleReference = "AR Art. 12"
            };
        }

        // 5. Apply Dutch ATB-specific rules
        var nextAspect = context.NextSignalAspectCode.ToUpperInvariant();

        // The next aspect has already been upper-cased, so "fg" and "FG" land on the same case in
        // both tables.
        if (context.IsDivergingRoute)
        {
            return CalculateDivergingAspect(nextAspect);
        }

        return CalculateStraightAspect(nextAspect);
    }

    /// <summary>
    /// Straight route. The result is one step more permissive than the next aspect: R gives Y, Y
    /// gives FG, FG gives G. Any code the table does not list falls back to Y with IsSafetyOverride
    /// set.
    /// </summary>
    private static SignalCalculationResult CalculateStraightAspect(string nextAspect)
    {
        // MaxSpeedMph stays at 25 for Y and FG and is null (no limit) for G. A name that says 40
        // km/h does not change the value in MaxSpeedMph.
        return nextAspect switch
        {
            // Next block at stop
            "R" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Geel (Snelheid begrenzen)",
                MaxSpeedMph = 25,
                Reason = "Volgend sein Stop",
                RuleReference = "AR Art. 10 Geel"
            },
            // Next block at Yellow → flashing Green
            "Y" => new SignalCalculationResult
            {
                AspectCode = "FG",
                AspectName = "Groen knipperend (40 km/h)",
                MaxSpeedMph = 25,
                Reason = "Volgend sein Geel — snelheid beperken bij volgend sein",
                RuleReference = "AR Art. 10 Groen knipperend"
            },
            // Next block at flashing Yellow → Yellow
            "FY" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Geel (Snelheid begrenzen)",
                MaxSpeedMph = 25,
                Reason = "Volgend sein Geel knipperend",
                RuleReference = "AR Art. 10 Geel"
            },
            // Next block at flashing Green → Green
            "FG" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Groen (Veilig)",
                MaxSpeedMph = null,
                Reason = "Volgend sein Groen knipperend",
                RuleReference = "AR Art. 10 Groen"
            },
            // Next block Green → Green
            "G" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Groen (Veilig)",
                MaxSpeedMph = null,
                Reason = "Volgend sein Groen",
                RuleReference = "AR Art. 10 Groen"
            },
            // Multi-head (not standard for ATB, but handle gracefully)
            "GG" or "GY" or "YG" or "YY" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Groen (Veilig)",
                MaxSpeedMph = null,
                Reason = $"Volgend sein afbuigend ({nextAspect})",
                RuleReference = "AR Art. 10 Groen"
            },
            // Unknown — fail-safe Y
            _ => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Geel (Snelheid begrenzen)",
                MaxSpeedMph = 25,
                Reason = $"Onbekend sein '{nextAspect}' — veiligheidsstandaard",
                IsSafetyOverride = true,
                RuleReference = "AR Art. 10 Geel (fail-safe)"
            }
        };
    }

    /// <summary>
    /// Diverging route. The result is never G. Permissive next aspects give Y at 25, while
    /// Y-family, R and unknown codes give FY at 25.
    /// </summary>
    private static SignalCalculationResult CalculateDivergingAspect(string nextAspect)
    {
        // Plain "Y" is in the FY group here, so a Y next aspect gives FY on a diverging route but
        // FG on the straight one.
        return nextAspect switch
        {
            // Next block Green + diverging = Yellow + Cijferbak
            "FG" or "GG" or "GY" or "YG" or "G" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Geel + Cijferbak (afbuigend)",
                MaxSpeedMph = 25,
                Reason = "Afbuigende rijweg — Cijferbak toont snelheid",
                RuleReference = "AR Art. 10 Geel + Cijferbak"
            },
            // Next block Yellow + diverging = FY (flash Yellow for speed reduction)
            "FY" or "YY" or "Y" => new SignalCalculationResult
            {
                AspectCode = "FY",
                AspectName = "Geel knipperend (afbuigend, beperkt)",
                MaxSpeedMph = 25,
                Reason = "Afbuigende rijweg, volgend sein beperkt",
                RuleReference = "AR Art. 10 Geel knipperend"
            },
            // Next block Red + diverging = FY (flash Yellow for reduced speed approach)
            "R" => new SignalCalculationResult
            {
                AspectCode = "FY",
                AspectName = "Geel knipperend (afbuigend)",
                MaxSpeedMph = 25,
                Reason = "Afbuigende rijweg, volgend sein Stop",
                RuleReference = "AR Art. 10 Geel knipperend"
            },
            // Unknown — fail-safe FY
            _ => new SignalCalculationResult
            {
                AspectCode = "FY",
                AspectName = "Geel knipperend (afbuigend)",
                MaxSpeedMph = 25,
                Reason = $"Afbuigend, onbekend sein '{nextAspect}' — veiligheidsstandaard",
                IsSafetyOverride = true,
                RuleReference = "AR Art. 10 (fail-safe)"
            }
        };
    }
}
