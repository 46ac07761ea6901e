namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// French Block Automatique Lumineux (BAL) signaling logic.
/// Permissive block-based system with aspects Voie Libre, Avertissement,
/// Ralentissement 60/30, Sémaphore and Carré. Flashing Yellow for speed-reduction.
///
/// BAL uses progressive stopping: Voie Libre → Avertissement → Ralentissement →
/// Sémaphore → Carré (arrêt impératif).
///
/// Mock simulation: clear for a permissive next signal, yellow/flash-yellow for a
/// restrictive next signal or a diverging route, red for section occupied.
/// </summary>
public class FrenchBalSignalAspectCalculator : ISignalAspectCalculator
{
    /// <summary>
    /// Identifies the rule set this calculator serves; the code only compares it as an exact
    /// string.
    /// </summary>
    public string SystemCode => "SNCF_BAL";

    /// <summary>
    /// The order of the overrides matches the other calculators. A hold, no route and no next
    /// signal all give Carré ("RR"), and only occupancy gives Sémaphore ("R").
    /// </summary>
    public SignalCalculationResult Calculate(SignalCalculationContext context)
    {
        // SAFETY OVERRIDES — same logic as other systems but with French aspect names

        // 1. Signal held by poste — signal maintenu par poste commande
        if (context.IsSignalHeld)
        {
            return new SignalCalculationResult
            {
                AspectCode = "RR",
                AspectName = "Carré",
                MaxSpeedMph = 0,
                Reason = "Signal maintenu (signal held by dispatcher)",
                IsSafetyOverride = true,
                RuleReference = "S1A.7"
            };
        }

        // 2. Block occupied
        if (context.IsBlockOccupied)
        {
            // Sémaphore ("R") is kept separate from Carré ("RR") because the straight table names
            // them separately, even though both map to Avertissement.
            return new SignalCalculationResult
            {
                AspectCode = "R",
                AspectName = "Sémaphore",
                MaxSpeedMph = 0,
                Reason = "Canton occupé (section occupied)",
                IsSafetyOverride = true,
                RuleReference = "S1A.6"
            };
        }

        // 3. No route set (no signal controlling this approach)
        if (!context.IsRouteLocked && !context.IsDistantSignal)
        {
            // This is the only Stop with IsSafetyOverride false, and distant signals skip it.
            return new SignalCalculationResult
            {
                AspectCode = "RR",
                AspectName = "Carré",
                MaxSpeedMph = 0,
                Reason = "Pas d'itinéraire tracé (no route set)",
                IsSafetyOverride = false,
                RuleReference = "S1A.7"
            };
        }

        // 4. No next signal
        if (string.IsNullOrEmpty(context.NextSignalAspectCode))
        {
            return new SignalCalculationResult
            {
                AspectCode = "RR",
                AspectName = "Carré",
                MaxSpeedMph = 0,
                Reason = "Pas de signal suivant (no next signal)",
                IsSafetyOverride = true,
                RuleReference = "S1A.7"
            };
        }

        // 5. Apply French BAL-specific rules
        var nextAspect = context.NextSignalAspectCode.ToUpperInvariant();

        if (context.IsDivergingRoute)
        {
            // The context is passed in because DivergingSpeedClass decides between Ralentissement
            // 30 and 60.
            return CalculateDivergingAspect(context, nextAspect);
        }

        return CalculateStraightAspect(nextAspect);
    }

    /// <summary>
    /// Every result from this table has a null MaxSpeedMph. Restrictive next aspects (R, RR, RFY,
    /// unknown) give Y, and the others give G.
    /// </summary>
    private static SignalCalculationResult CalculateStraightAspect(string nextAspect)
    {
        return nextAspect switch
        {
            // Next signal at Sémaphore
            "R" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Avertissement",
                MaxSpeedMph = null,
                Reason = "Prochain signal Sémaphore",
                RuleReference = "S1A.2"
            },
            // Next signal at Carré (arrêt impératif)
            "RR" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Avertissement",
                MaxSpeedMph = null,
                Reason = "Prochain signal Carré",
                RuleReference = "S1A.2"
            },
            // Next signal at Avertissement
            "Y" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Voie Libre",
                MaxSpeedMph = null,
                Reason = "Prochain signal Avertissement",
                RuleReference = "S1A.1"
            },
            // Next signal at Voie Libre
            "G" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Voie Libre",
                MaxSpeedMph = null,
                Reason = "Prochain signal Voie Libre",
                RuleReference = "S1A.1"
            },
            // Next signal at Ralentissement 30
            "FY" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Voie Libre",
                MaxSpeedMph = null,
                Reason = "Prochain signal Ralentissement 30",
                RuleReference = "S1A.1"
            },
            // Next signal at Ralentissement 60
            "FYG" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Voie Libre",
                MaxSpeedMph = null,
                Reason = "Prochain signal Ralentissement 60",
                RuleReference = "S1A.1"
            },
            // Next signal at reminder Ralentissement 30
            "RFY" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Avertissement",
                MaxSpeedMph = null,
                Reason = "Prochain signal Rappel Ralentissement 30",
                RuleReference = "S1A.2"
            },
            // Unknown aspect — fail-safe to Avertissement
            _ => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Avertissement",
                MaxSpeedMph = null,
                Reason = $"Signal inconnu '{nextAspect}' — sécurité par défaut",
                IsSafetyOverride = true,
                RuleReference = "S1A.2 (fail-safe)"
            }
        };
    }

    /// <summary>
    /// The check needs an exact, case-sensitive match on "Slow30". Any other value, including null,
    /// selects Ralentissement 60 when the next aspect is permissive.
    /// </summary>
    private static SignalCalculationResult CalculateDivergingAspect(
        SignalCalculationContext context, string nextAspect)
    {
        // In diverging direction: Ralentissement 30 (low speed) or 60 (fast speed turnout)
        var isLowSpeed = context.DivergingSpeedClass == "Slow30";

        // A restrictive or unknown next aspect always gives FY (30), whatever the speed class.
        return nextAspect switch
        {
            // Next signal permissive → diverging slot
            "FY" or "FYG" or "G" or "Y" => isLowSpeed
                ? new SignalCalculationResult
                {
                    AspectCode = "FY",
                    AspectName = "Ralentissement 30",
                    MaxSpeedMph = null,
                    Reason = "Itinéraire dévié, limitation 30 km/h",
                    RuleReference = "S1A.3"
                }
                : new SignalCalculationResult
                {
                    AspectCode = "FYG",
                    AspectName = "Ralentissement 60",
                    MaxSpeedMph = null,
                    Reason = "Itinéraire dévié, limitation 60 km/h",
                    RuleReference = "S1A.4"
                },
            // Next signal at Sémaphore or Carré → low speed warning
            "RR" or "RFY" or "R" => new SignalCalculationResult
            {
                AspectCode = "FY",
                AspectName = "Ralentissement 30",
                MaxSpeedMph = null,
                Reason = "Itinéraire dévié, prochain signal à l'arrêt",
                RuleReference = "S1A.3"
            },
            // Unknown — fail safe
            _ => new SignalCalculationResult
            {
                AspectCode = "FY",
                AspectName = "Ralentissement 30",
                MaxSpeedMph = null,
                Reason = $"Itinéraire dévié, signal inconnu '{nextAspect}' — sécurité",
                IsSafetyOverride = true,
                RuleReference = "S1A.3 (fail-safe)"
            }
        };
    }
}
