using NorraTia.Application.Common;

namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Swiss SBB aspect calculation formulas.
/// Main signals: Halt / Warnung / Fahrt / Fahrt erwarten.
/// Based on FDV R300.1-R300.6.
/// 
/// Key distinction from JR 2-aspect: Y here means CAUTION (Warnung), not "slow down."
/// A Halt aspect at danger always overrides any approach indication (SM-05).
/// </summary>
public class SwissSbbSignalAspectCalculator : ISignalAspectCalculator
{
    public string SystemCode => "SBB_L";

    /// <summary>
    /// Checks run in a fixed order: held, occupied, no route, missing next aspect, then the
    /// distant, diverging and straight formulas. A stop check placed after the formula dispatch
    /// would let a held or occupied signal show a proceed aspect.
    /// </summary>
    public SignalCalculationResult Calculate(SignalCalculationContext context)
    {
        // ZS-01: Signal held — absolute safety override.
        if (context.IsSignalHeld)
        {
            return new SignalCalculationResult
            {
                AspectCode = "R", AspectName = "Halt",
                MaxSpeedMph = 0,
                Reason = "Signal auf Halt gestellt (signal held)",
                IsSafetyOverride = true, RuleReference = "FDV R300.2"
            };
        }

        // ZS-02: Occupied block section — absolute safety override.
        if (context.IsBlockOccupied)
        {
            return new SignalCalculationResult
            {
                AspectCode = "R", AspectName = "Halt",
                MaxSpeedMph = 0,
                Reason = "Blockabschnitt besetzt (section occupied)",
                IsSafetyOverride = true, RuleReference = "FDV R300.2"
            };
        }

        // Distant signals skip the route-lock check because they only repeat the next main signal,
        // so an unlocked route never forces a Gruppensignal stop on them.
        if (!context.IsRouteLocked && !context.IsDistantSignal)
        {
            // Unlike the stop results above it, this one is not flagged as a safety override and
            // is coded RR, not R.
            return new SignalCalculationResult
            {
                AspectCode = "RR", AspectName = "Halt (Gruppensignal)",
                MaxSpeedMph = 0,
                Reason = "Keine Fahrstrasse eingestellt (no route set)",
                IsSafetyOverride = false, RuleReference = "FDV R300.2"
            };
        }

        // A null or empty next aspect gives Halt on both main and distant signals, so a missing
        // feed never lets a proceed aspect through.
        if (string.IsNullOrEmpty(context.NextSignalAspectCode))
        {
            return new SignalCalculationResult
            {
                AspectCode = "R", AspectName = "Halt",
                MaxSpeedMph = 0,
                Reason = "Kein nächstes Signal (no next signal)",
                IsSafetyOverride = true, RuleReference = "FDV R300.2"
            };
        }

        // Upper-casing lets "g" and "G" match the same arm, so lower-case input does not fall
        // through to the fail-safe default.
        var nextAspect = context.NextSignalAspectCode.ToUpperInvariant();

        // Distant is tested before diverging, so a distant signal flagged as diverging still gets
        // the Vorsignal formula.
        if (context.IsDistantSignal) // ZS-04
            return CalculateDistantAspect(nextAspect);

        if (context.IsDivergingRoute) // 4.1.1/4.1.3
            return CalculateDivergingAspect(nextAspect);

        return CalculateStraightAspect(nextAspect);
    }

    /// <summary>
    /// ZS-03: Straight main signal formula (§300.4 Table):
    /// Next=Halt        → Warnung (Y)
    /// Next=Warnung (Y) → Fahrt (G)
    /// Next=Fahrt (G)   → Fahrt (G)
    /// Next=GG/YG       → Fahrt (G) — SM-06
    /// Unknown          → Warnung (Y) — SM-07 safety fallback
    /// </summary>
    private static SignalCalculationResult CalculateStraightAspect(string nextAspect)
    {
        // The default arm gives Y flagged as a safety override, so an unrecognised code such as
        // "X" never yields G.
        return nextAspect switch
        {
            "RR" or "R" => new SignalCalculationResult
            {
                AspectCode = "Y", AspectName = "Warnung",
                Reason = "Nächstes Signal Halt",
                RuleReference = "FDV R300.4 Warnung"
            },
            "Y" => new SignalCalculationResult
            {
                AspectCode = "G", AspectName = "Fahrt",
                Reason = "Nächstes Signal Warnung — Geschwindigkeitsvoranzeiger aktiv",
                RuleReference = "FDV R300.4 Fahrt"
            },
            "G" => new SignalCalculationResult
            {
                AspectCode = "G", AspectName = "Fahrt",
                Reason = "Nächstes Signal Fahrt",
                RuleReference = "FDV R300.4 Fahrt"
            },
            "FG" => new SignalCalculationResult
            {
                AspectCode = "G", AspectName = "Fahrt",
                Reason = "Nächstes Signal Kurze Fahrt",
                RuleReference = "FDV R300.4 Fahrt" // FG = kurze Fahrt in SBB terminology
            },
            // GG / YG: treated as G defensively if seen.
            "GG" or "YG" => new SignalCalculationResult
            {
                AspectCode = "G", AspectName = "Fahrt",
                Reason = "Nächstes Signal Fahrt mit Geschwindigkeitsanzeiger",
                RuleReference = "FDV R300.4 Fahrt"
            },
            // SM-07: Unknown aspect → worst case: Warnung (never Fahrt)
            _ => new SignalCalculationResult
            {
                AspectCode = "Y", AspectName = "Warnung",
                Reason = $"Unbekanntes Signal '{nextAspect}' — Sicherheitsrückfall",
                IsSafetyOverride = true, RuleReference = "FDV R300.4 Warnung (fail-safe)"
            }
        };
    }

    /// <summary>
    /// ZS-04: Distant signal formula (Vorsignal):
    /// Next=Halt/Gruppensignal → Halt erwarten
    /// Next=Warnung            → Warnung erwarten
    /// Next=Fahrt              → Fahrt erwarten
    /// </summary>
    private static SignalCalculationResult CalculateDistantAspect(string nextMainAspect)
    {
        // Both Halt and Warnung ahead map to AspectCode Y and differ only in AspectName, so
        // callers that need to tell them apart must read the name.
        return nextMainAspect switch
        {
            "FG" or "GG" or "G" => new SignalCalculationResult
            {
                AspectCode = "G", AspectName = "Fahrt erwarten",
                Reason = "Nächstes Hauptsignal zeigt Fahrt",
                RuleReference = "FDV R300.4 Vorsignal"
            },
            "YG" or "Y" => new SignalCalculationResult
            {
                AspectCode = "Y", AspectName = "Warnung erwarten",
                Reason = "Nächstes Hauptsignal zeigt Warnung",
                RuleReference = "FDV R300.4 Vorsignal"
            },
            "RR" or "R" => new SignalCalculationResult
            {
                AspectCode = "Y", AspectName = "Halt erwarten",
                Reason = "Nächstes Hauptsignal zeigt Halt",
                RuleReference = "FDV R300.4 Vorsignal"
            },
            // SM-07: Unknown → worst case (Warnung erwarten, never Fahrt erwarten)
            _ => new SignalCalculationResult
            {
                AspectCode = "Y", AspectName = "Warnung erwarten",
                Reason = $"Unbekanntes Signal '{nextMainAspect}' — Sicherheitsrückfall",
                IsSafetyOverride = true, RuleReference = "FDV R300.4 Vorsignal (fail-safe)"
            }
        };
    }

    /// <summary>
    /// ZS-05: Diverging route formula (4.1.1/4.1.3): Fahrt→GG, Warnung→GG, Halt→YG.
    /// </summary>
    private static SignalCalculationResult CalculateDivergingAspect(string nextAspect)
    {
        // Every proceed-type code ahead, Y included, gives GG. Only a stop ahead or an unknown
        // code gives YG, and an unknown one is also flagged as a safety override.
        return nextAspect switch
        {
            "FG" or "GG" or "YG" or "G" or "Y" => new SignalCalculationResult
            {
                AspectCode = "GG", AspectName = "Kurze Fahrt (Abzweigung)",
                Reason = "Abzweigende Fahrstrasse — Geschwindigkeitsanzeiger beachten",
                RuleReference = "FDV R300.4 Kurze Fahrt"
            },
            "RR" or "R" => new SignalCalculationResult
            {
                AspectCode = "YG", AspectName = "Warnung Kurze Fahrt",
                Reason = "Abzweigende Fahrstrasse, nächstes Signal Halt",
                RuleReference = "FDV R300.4 Warnung Kurze Fahrt"
            },
            _ => new SignalCalculationResult
            {
                AspectCode = "YG", AspectName = "Warnung Kurze Fahrt",
                Reason = $"Abzweig, unbekanntes Signal '{nextAspect}' — Sicherheitsrückfall",
                IsSafetyOverride = true, RuleReference = "FDV R300.4 (fail-safe)"
            }
        };
    }
}
