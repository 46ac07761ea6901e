namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Output of a signal aspect calculation.
/// </summary>
public class SignalCalculationResult
{
    /// <summary>
    /// The aspect code the signal should display
    /// (e.g., "G", "YG", "YY", "Y", "GY", "RY", "RR", "R", "FY", "FYG").
    /// </summary>
    public string AspectCode { get; set; } = "R";

    /// <summary>Display name of the aspect.</summary>
    public string AspectName { get; set; } = "Stop";

    /// <summary>Max speed in MPH for this aspect. Null = no speed restriction.</summary>
    public int? MaxSpeedMph { get; set; } = 0;

    /// <summary>Human-readable reason explaining why this aspect was chosen.</summary>
    public string Reason { get; set; } = string.Empty;

    /// <summary>True if this result came from a safety override or fail-safe.</summary>
    public bool IsSafetyOverride { get; set; }

    /// <summary>NORAC Rule Book section reference (e.g., "Rule 285", "Rule 292")</summary>
    public string? RuleReference { get; set; }

    /// <summary>Factory: explicit Stop with safety override flag.</summary>
    public static SignalCalculationResult Stop(string reason, bool isSafetyOverride = true)
        => new()
        {
            AspectCode = "R",
            AspectName = "Stop",
            MaxSpeedMph = 0,
            Reason = reason,
            IsSafetyOverride = isSafetyOverride,
            RuleReference = "Rule 292"
        };
}
