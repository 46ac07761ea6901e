/*
 * Works out the aspect a signal should show under the FS_BACC system code from a calculation
 * context. Calculate applies the stop conditions first, in this order: signal held, block
 * occupied, no locked route on a non-distant signal, and no next-signal aspect, each giving R at
 * zero speed. Otherwise it upper-cases the next signal's aspect code and hands it to one of three
 * mappings: distant signals, diverging routes or straight routes, in that priority. A next aspect
 * that a mapping does not recognise falls back to a restrictive aspect flagged as a safety
 * override.
 */
namespace NorraTia.Application.Services.Signaling;

public class ItalianBaccSignalAspectCalculator : ISignalAspectCalculator
{
    /// <summary>
    /// Identifies the signalling system whose rules this calculator applies.
    /// </summary>
    public string SystemCode => "FS_BACC";

    public SignalCalculationResult Calculate(SignalCalculationContext context)
    {
        // Held is tested first, so a held signal gives the dispatcher hold as its reason even when
        // the block is also occupied.
        if (context.IsSignalHeld)
        {
            return new SignalCalculationResult
            {
                AspectCode = "R",
                AspectName = "Alt (Rosso)",
                MaxSpeedMph = 0,
                Reason = "Segnale trattenuto (signal held by dispatcher)",
                IsSafetyOverride = true,
                RuleReference = "RS Art. 49"
            };
        }

        if (context.IsBlockOccupied)
        {
            return new SignalCalculationResult
            {
                AspectCode = "R",
                AspectName = "Alt (Rosso)",
                MaxSpeedMph = 0,
                Reason = "Sezione di blocco occupata (section occupied)",
                IsSafetyOverride = true,
                RuleReference = "RS Art. 49"
            };
        }

        // Distant signals skip the locked-route requirement because they only repeat the next home
        // signal. Unlike the held and occupied cases, this stop is not flagged as a safety
        // override.
        if (!context.IsRouteLocked && !context.IsDistantSignal)
        {
            return new SignalCalculationResult
            {
                AspectCode = "R",
                AspectName = "Alt (Rosso)",
                MaxSpeedMph = 0,
                Reason = "Nessun itinerario stabilito (no route set)",
                IsSafetyOverride = false,
                RuleReference = "RS Art. 49"
            };
        }

        // A missing next aspect is treated as the most restrictive case rather than guessed at.
        if (string.IsNullOrEmpty(context.NextSignalAspectCode))
        {
            return new SignalCalculationResult
            {
                AspectCode = "R",
                AspectName = "Alt (Rosso)",
                MaxSpeedMph = 0,
                Reason = "Nessun segnale successivo (no next signal)",
                IsSafetyOverride = true,
                RuleReference = "RS Art. 49"
            };
        }

        // Upper-casing makes every mapping below case-insensitive; for example, "gy" matches GY.
        var nextAspect = context.NextSignalAspectCode.ToUpperInvariant();

        // Distant is checked before diverging, so a distant signal on a diverging route still uses
        // the distant mapping.
        if (context.IsDistantSignal)
        {
            return CalculateDistantAspect(nextAspect);
        }

        if (context.IsDivergingRoute)
        {
            return CalculateDivergingAspect(nextAspect);
        }

        return CalculateStraightAspect(context, nextAspect);
    }

    /// <summary>
    /// Steps the aspect up one level from the next signal: R gives Y, Y gives GY, and GY, G or FG
    /// give G. No branch here sets MaxSpeedMph, so every straight-route result leaves it unset.
    /// </summary>
    private static SignalCalculationResult CalculateStraightAspect(
        SignalCalculationContext context,
        string nextAspect)
    {
        switch (nextAspect)
        {
            case "R":
                return new SignalCalculationResult
                {
                    AspectCode = "Y",
                    AspectName = "Avviso (Giallo)",
                    Reason = "Prossimo segnale Alt",
                    RuleReference = "RS Art. 50 Avviso"
                };

            case "Y":
                return new SignalCalculationResult
                {
                    AspectCode = "GY",
                    AspectName = "Via Libera Condizionata",
                    Reason = "Prossimo segnale Avviso — prepararsi a ridurre velocità",
                    RuleReference = "RS Art. 50 Via Libera Condizionata"
                };

            case "GY":
                return new SignalCalculationResult
                {
                    AspectCode = "G",
                    AspectName = "Via Libera (Verde)",
                    Reason = "Prossimo segnale Via Libera Condizionata",
                    RuleReference = "RS Art. 50 Via Libera"
                };

            case "G":
                return new SignalCalculationResult
                {
                    AspectCode = "G",
                    AspectName = "Via Libera (Verde)",
                    Reason = "Prossimo segnale Via Libera",
                    RuleReference = "RS Art. 50 Via Libera"
                };

            case "FG":
                // Flashing green → Via Libera (proceed)
                return new SignalCalculationResult
                {
                    AspectCode = "G",
                    AspectName = "Via Libera (Verde)",
                    Reason = "Prossimo segnale Verde lampeggiante",
                    RuleReference = "RS Art. 50 Via Libera"
                };

            case "FY":
                // Flashing yellow → Avviso (caution)
                return new SignalCalculationResult
                {
                    AspectCode = "Y",
                    AspectName = "Avviso (Giallo)",
                    Reason = "Prossimo segnale Giallo lampeggiante (30 km/h)",
                    RuleReference = "RS Art. 50 Avviso"
                };

            // GG, YY and YG ahead all give GY here, the same result as a plain Y ahead.
            case "GG":
            case "YY":
            case "YG":
                // Diverging cascade through straight route
                return new SignalCalculationResult
                {
                    AspectCode = "GY",
                    AspectName = "Via Libera Condizionata",
                    Reason = $"Prossimo segnale deviata ({nextAspect})",
                    RuleReference = "RS Art. 50 Via Libera Condizionata"
                };

            default:
                // Unknown → fail-safe to Avviso
                return new SignalCalculationResult
                {
                    AspectCode = "Y",
                    AspectName = "Avviso (Giallo)",
                    Reason = $"Segnale sconosciuto '{nextAspect}' — sicurezza predefinita",
                    IsSafetyOverride = true,
                    RuleReference = "RS Art. 50 Avviso (fail-safe)"
                };
        }
    }

    /// <summary>
    /// A distant signal shows only Y or G. G, GY and FG ahead give G. R ahead gives Y without the
    /// safety flag. Every other code falls to the default, including Y, FY and the diverging codes,
    /// and shows Y with IsSafetyOverride set; for example, Y ahead gives Y flagged as a safety
    /// override.
    /// </summary>
    private static SignalCalculationResult CalculateDistantAspect(string nextHomeAspect)
    {
        return nextHomeAspect switch
        {
            "R" => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Avviso (Giallo)",
                Reason = "Prossimo segnale di protezione Alt",
                RuleReference = "RS Art. 50 Avviso"
            },

            "G" or "GY" or "FG" => new SignalCalculationResult
            {
                AspectCode = "G",
                AspectName = "Via Libera (Verde)",
                Reason = "Prossimo segnale di protezione Via Libera",
                RuleReference = "RS Art. 50 Via Libera"
            },

            _ => new SignalCalculationResult
            {
                AspectCode = "Y",
                AspectName = "Avviso (Giallo)",
                Reason = $"Segnale sconosciuto '{nextHomeAspect}' — sicurezza predefinita",
                IsSafetyOverride = true,
                RuleReference = "RS Art. 50 Avviso (fail-safe)"
            }
        };
    }

    /// <summary>
    /// Every diverging result carries a speed limit. Permissive aspects ahead give GG at 37 mph,
    /// restrictive ones give YG at 37 mph, and R or an unknown code gives FY at 19 mph. Only the
    /// unknown case is flagged as a safety override. The mph figures convert the km/h in the aspect
    /// names, since 60 km/h is about 37 mph and 30 km/h is about 19 mph.
    /// </summary>
    private static SignalCalculationResult CalculateDivergingAspect(string nextAspect)
    {
        return nextAspect switch
        {
            "GY" or "GG" or "FG" or "G" => new SignalCalculationResult
            {
                AspectCode = "GG",
                AspectName = "Via Libera deviata (60 km/h)",
                MaxSpeedMph = 37,
                Reason = "Itinerario deviato, prossimo segnale permissivo",
                RuleReference = "RS Art. 50 Via Libera deviata"
            },

            "FY" or "YG" or "YY" or "Y" => new SignalCalculationResult
            {
                AspectCode = "YG",
                AspectName = "Avviso deviata",
                MaxSpeedMph = 37,
                Reason = "Itinerario deviato, prossimo segnale restrittivo",
                RuleReference = "RS Art. 50 Avviso deviata"
            },

            "R" => new SignalCalculationResult
            {
                AspectCode = "FY",
                AspectName = "Giallo lampeggiante (30 km/h)",
                MaxSpeedMph = 19,
                Reason = "Itinerario deviato, prossimo segnale Alt",
                RuleReference = "RS Art. 50 Giallo lampeggiante"
            },

            _ => new SignalCalculationResult
            {
                AspectCode = "FY",
                AspectName = "Giallo lampeggiante (30 km/h)",
                MaxSpeedMph = 19,
                Reason = $"Deviata, segnale sconosciuto '{nextAspect}' — sicurezza predefinita",
                IsSafetyOverride = true,
                RuleReference = "RS Art. 50 (fail-safe)"
            }
        };
    }
}
