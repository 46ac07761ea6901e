/*
 * Turns a signal's situation into a KS aspect result. Calculate runs four stop checks in a fixed
 * order (held, block occupied, no locked route, no next aspect), each returning
 * SignalCalculationResult.Stop. Only when all four pass does it normalise the next signal's code
 * and hand it to the straight or diverging table. Both tables fall back to Ks 2 flagged as a
 * safety override for codes they do not recognise. The class keeps no state, so results depend
 * only on the context passed in.
 */
namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// German DB KS (electric signals) signaling logic.
/// Ks 1 (Fahrt), Ks 1 blinkend, Ks 2 (Halt erwarten), with Sh 1 and Zs 3v handling.
///
/// KS signals are similar to HP/Vr but with electric aspects. For mock simulation,
/// the logic follows HP/Vr but uses Ks aspect names.
/// </summary>
public class GermanKsSignalAspectCalculator : ISignalAspectCalculator
{
    public string SystemCode => "DB_KS";

    public SignalCalculationResult Calculate(SignalCalculationContext context)
    {
        // SAFETY OVERRIDES

        if (context.IsSignalHeld)
        {
            return SignalCalculationResult.Stop(
                "Signal auf Halt gestellt (signal held)",
                isSafetyOverride: true);
        }

        if (context.IsBlockOccupied)
        {
            return SignalCalculationResult.Stop(
                "Streckenabschnitt besetzt (section occupied)",
                isSafetyOverride: true);
        }

        // A distant signal skips only this route check. Afterwards it goes through the same
        // straight and diverging tables as a main signal, because nothing below reads
        // IsDistantSignal.
        if (!context.IsRouteLocked && !context.IsDistantSignal)
        {
            // This is the only stop reported with isSafetyOverride false. Held, occupied and
            // missing-next stops all report true.
            return SignalCalculationResult.Stop(
                "Keine Fahrstraße eingestellt (no route set)",
                isSafetyOverride: false);
        }

        // Null and empty are both caught here. A whitespace-only code passes this check and lands
        // in a table's default branch, giving a flagged Ks 2.
        if (string.IsNullOrEmpty(context.NextSignalAspectCode))
        {
            return SignalCalculationResult.Stop(
                "Kein nächstes Signal (no next signal)",
                isSafetyOverride: true);
        }

        // Upper-casing with the invariant culture lets lowercase input such as "fg" or "sh" match
        // the table keys regardless of the current culture.
        var nextAspect = context.NextSignalAspectCode.ToUpperInvariant();

        // Diverging is tested before the straight table, so the SH case is reachable only on a
        // straight route. With next "SH", a diverging route yields the fail-safe Ks 2 flagged as
        // an override, while a straight route yields an unflagged Ks 2.
        if (context.IsDivergingRoute)
        {
            return CalculateDivergingAspect(nextAspect);
        }

        return CalculateStraightAspect(nextAspect);
    }

    private static SignalCalculationResult CalculateStraightAspect(string nextAspect)
    {
        // Every branch leaves MaxSpeedMph null, so speed never limits these results. Examples:
        // next "R" gives "Y", next "Y" gives "G", and an unknown "X" gives "Y" with
        // IsSafetyOverride true.
        return nextAspect switch
        {
            // Next signal at Hp 0 (Halt) → Ks 2 (Halt erwarten)
            "R" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Ks 2 (Halt erwarten)",
                MaxSpeedMph = null,
                Reason = "Nächstes Signal Hp 0 (Halt)",
                RuleReference = "Ks 2"
            },

            // Next signal at Ks 2 → Ks 1 (Fahrt)
            "Y" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Ks 1 (Fahrt)",
                MaxSpeedMph = null,
                Reason = "Nächstes Signal Ks 2",
                RuleReference = "Ks 1"
            },

            // Next signal at Ks 1 → Ks 1 (Fahrt)
            "G" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Ks 1 (Fahrt)",
                MaxSpeedMph = null,
                Reason = "Nächstes Signal Ks 1 (Fahrt)",
                RuleReference = "Ks 1"
            },

            // Next signal at Ks 1 blinkend (FG) → Ks 1 solid
            "FG" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Ks 1 (Fahrt)",
                MaxSpeedMph = null,
                Reason = "Nächstes Signal Ks 1 blinkend",
                RuleReference = "Ks 1"
            },

            // Next signal at Sh 1 (Rangierfahrt) → treat as Ks 2
            "SH" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Ks 2 (Halt erwarten)",
                MaxSpeedMph = null,
                Reason = "Nächstes Signal Sh 1 (Rangierfahrt)",
                RuleReference = "Ks 2"
            },

            _ => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Ks 2 (Halt erwarten)",
                MaxSpeedMph = null,
                Reason = $"Unbekanntes Signal '{nextAspect}' — Sicherheitsrückfall",
                IsSafetyOverride = true,
                RuleReference = "Ks 2 (fail-safe)"
            }
        };
    }

    /// <summary>
    /// Next "G", "FG" or "Y" all give "FG". So a next "Y" on a diverging route shows Ks 1 blinkend,
    /// where the straight table would show "G". Next "R" gives an unflagged Ks 2, and any other
    /// code gives a flagged Ks 2.
    /// </summary>
    private static SignalCalculationResult CalculateDivergingAspect(string nextAspect)
    {
        // Zs 3v = reduced speed on diverging route
        // Shown as FG (Ks 1 blinkend = Geschwindigkeit)
        return nextAspect switch
        {
            "G" or "FG" or "Y" => new SignalCalculationResult
            {
                AspectCode = "FG",
                AspectName = "Ks 1 blinkend (Geschwindigkeit)",
                MaxSpeedMph = null,
                Reason = "Abzweigende Fahrstraße (diverging route) + Zs 3v",
                RuleReference = "Ks 1 + Zs 3v"
            },

            "R" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Ks 2 (Halt erwarten)",
                MaxSpeedMph = null,
                Reason = "Abzweigende Fahrstraße, nächstes Signal Hp 0",
                RuleReference = "Ks 2 + Zs 3v"
            },

            _ => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Ks 2 (Halt erwarten)",
                MaxSpeedMph = null,
                Reason = $"Abzweig, unbekanntes Signal '{nextAspect}' — Sicherheitsrückfall",
                IsSafetyOverride = true,
                RuleReference = "Ks 2 (fail-safe)"
            }
        };
    }
}
