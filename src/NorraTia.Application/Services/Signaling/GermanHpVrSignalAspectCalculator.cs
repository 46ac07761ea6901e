namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// German DB HP/Vr signaling logic.
///
/// Hauptsignale (HP): Hp 0 (Halt), Hp 1 (Fahrt), Hp 2 (Langsamfahrt).
/// Vorsignale (Vr): Vr 0 (Halt erwarten), Vr 1 (Fahrt erwarten), Vr 2 (Langsamfahrt erwarten).
///
/// Mock simulation: checks IsRouteLocked, IsBlockOccupied, IsSignalHeld, IsDivergingRoute,
/// IsDistantSignal (to determine Vr vs Hp), and NextSignalAspectCode.
/// </summary>
public class GermanHpVrSignalAspectCalculator : ISignalAspectCalculator
{
    /// <summary>
    /// Identifies the rule set this calculator serves, matched as an exact string.
    /// </summary>
    public string SystemCode => "DB_HPVR";

    /// <summary>
    /// The overrides come first. After them, a distant signal is evaluated before the diverging
    /// check, so a diverging distant signal still shows a Vr aspect.
    /// </summary>
    public SignalCalculationResult Calculate(SignalCalculationContext context)
    {
        // SAFETY OVERRIDES — same logic as other systems but with HP/Vr aspect names

        // 1. Signal held by Weichenwärter / given direct command
        if (context.IsSignalHeld)
        {
            return SignalCalculationResult.Stop(
                "Signal auf Halt gestellt (signal held)",
                isSafetyOverride: true);
        }

        // 2. Block occupied
        if (context.IsBlockOccupied)
        {
            return SignalCalculationResult.Stop(
                "Streckenabschnitt besetzt (section occupied)",
                isSafetyOverride: true);
        }

        // 3. No route locked (main signals show Hp 0 without Fahrstraße)
        if (!context.IsRouteLocked && !context.IsDistantSignal)
        {
            return SignalCalculationResult.Stop(
                "Keine Fahrstraße eingestellt (no route set)",
                isSafetyOverride: false);
        }

        // 4. No next signal — treated as end-of-block-section
        if (string.IsNullOrEmpty(context.NextSignalAspectCode))
        {
            return SignalCalculationResult.Stop(
                "Kein nächstes Signal (no next signal)",
                isSafetyOverride: true);
        }

        // 5. Apply HP/Vr-specific rules
        var nextAspect = context.NextSignalAspectCode.ToUpperInvariant();

        // Distant signals skip the route-locked check above, so this branch runs even when no
        // route is locked.
        if (context.IsDistantSignal)
        {
            return CalculateDistantAspect(nextAspect);
        }

        if (context.IsDivergingRoute)
        {
            return CalculateDivergingHomeAspect(nextAspect);
        }

        return CalculateStraightHomeAspect(nextAspect);
    }

    /// <summary>
    /// Vr distant signal aspect based on NEXT HOME signal (the signal BEYOND this Vr).
    /// </summary>
    private static SignalCalculationResult CalculateDistantAspect(string nextHomeAspect)
    {
        return nextHomeAspect switch
        {
            // Next home signal at Hp 1 (Fahrt) → Vr 1 (Fahrt erwarten)
            "G" => new SignalCalculationResult
            {
                AspectCode = "GG",
                AspectName = "Vr 1 (Fahrt erwarten)",
                MaxSpeedMph = null,
                Reason = "Nächstes Hauptsignal Hp 1 (Fahrt)",
                RuleReference = "Vr 1"
            },

            // Next home signal at Hp 2 (Langsamfahrt) → Vr 2 (Langsamfahrt erwarten)
            "GY" => new SignalCalculationResult
            {
                AspectCode = "GY2",
                AspectName = "Vr 2 (Langsamfahrt erwarten)",
                MaxSpeedMph = null,
                Reason = "Nächstes Hauptsignal Hp 2 (Langsamfahrt)",
                RuleReference = "Vr 2"
            },

            // Next home signal at Hp 0 (Halt) → Vr 0 (Halt erwarten)
            "R" => new SignalCalculationResult
            {
                AspectCode = "YY",
                AspectName = "Vr 0 (Halt erwarten)",
                MaxSpeedMph = null,
                Reason = "Nächstes Hauptsignal Hp 0 (Halt)",
                RuleReference = "Vr 0"
            },

            _ => new SignalCalculationResult
            {
                AspectCode = "YY",
                AspectName = "Vr 0 (Halt erwarten)",
                MaxSpeedMph = null,
                Reason = $"Unbekanntes Hauptsignal '{nextHomeAspect}' — Sicherheitsrückfall",
                IsSafetyOverride = true,
                RuleReference = "Vr 0 (fail-safe)"
            }
        };
    }

    /// <summary>
    /// Hp main signal aspect for a straight route (no diverging route).
    /// </summary>
    private static SignalCalculationResult CalculateStraightHomeAspect(string nextAspect)
    {
        return nextAspect switch
        {
            // Next signal is also clear → Fahrt
            "G" or "GG" or "GY" or "GY2" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Hp 1 (Fahrt)",
                MaxSpeedMph = null,
                Reason = "Strecke frei (line clear)",
                RuleReference = "Hp 1"
            },

            // Next signal at Vr 0 (Halt erwarten) → still Fahrt (Vr 0 is a caution advance)
            "YY" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Hp 1 (Fahrt)",
                MaxSpeedMph = null,
                Reason = "Fahrt frei, nächstes Vorsignal Vr 0",
                RuleReference = "Hp 1"
            },

            // Next signal at Hp 0 (Halt) — the distant signal gives the braking
            // warning, so this main signal shows Hp 1 (Fahrt).
            "R" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Hp 1 (Fahrt)",
                MaxSpeedMph = null,
                Reason = "Fahrt frei (distant signal handles braking warning)",
                RuleReference = "Hp 1"
            },

            _ => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Hp 1 (Fahrt)",
                MaxSpeedMph = null,
                Reason = $"Strecke frei, nächstes Signal '{nextAspect}'",
                RuleReference = "Hp 1"
            }
        };
    }

    /// <summary>
    /// Hp main signal aspect for a diverging route — reduced-speed indicator.
    /// </summary>
    private static SignalCalculationResult CalculateDivergingHomeAspect(string nextAspect)
    {
        // Hp 2 = Langsamfahrt (reduced speed through diverging route)
        return new SignalCalculationResult
        {
            AspectCode = "GY",
            AspectName = "Hp 2 (Langsamfahrt)",
            MaxSpeedMph = null,
            Reason = "Abzweigende Fahrstraße — Langsamfahrt (reduced speed through turnout)",
            RuleReference = "Hp 2"
        };
    }
}
