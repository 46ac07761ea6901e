
namespace NorraTia.Application.Interfaces;

/// <summary>A model-run input describing the locomotive being diagnosed or repaired.</summary>
public record LocomotiveForService
{
    public string LocomotiveId { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public LocomotivePowerType PowerType { get; init; }
    public int HoursSinceLastService { get; init; }
    public int MilesSinceLastService { get; init; }
    /// <summary>
    /// Defaults describe a full, nominal locomotive, so a reading left unset is reported as normal
    /// rather than as zero (empty tank, no oil pressure).
    /// </summary>
    public double FuelPercent { get; init; } = 100;
    public double WaterPercent { get; init; } = 100;
    /// <summary>
    /// Unset pressure and temperature fall back to 40 psi and 180 °F, not zero, so a missing
    /// reading does not look like a failure.
    /// </summary>
    public double OilPressurePsi { get; init; } = 40;
    public double CoolantTempF { get; init; } = 180;
    /// <summary>
    /// Starts as an empty list, never null, so callers can enumerate or add without a null check.
    /// </summary>
    public List<string> KnownIssues { get; init; } = [];
}

/// <summary>A natural-language request to diagnose a problem on a locomotive.</summary>
public record LocomotiveDiagnosticRequest
{
    public string LocomotiveId { get; init; } = string.Empty;

    /// <summary>The operator's description of the symptom, e.g. "throttle 3 alarms during acceleration".</summary>
    public string ReportedSymptom { get; init; } = string.Empty;

    /// <summary>Optional hint naming a subsystem ("Prime Mover", "Traction", "Air System", ...).</summary>
    public string? SystemAffected { get; init; }
}

/// <summary>The outcome of a model-run diagnosis.</summary>
public record DiagnosticResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string Diagnosis { get; init; } = string.Empty;
    public string RootCause { get; init; } = string.Empty;
    public string RecommendedRepair { get; init; } = string.Empty;
    public int EstimatedRepairTimeMinutes { get; init; }
    public bool LocomotiveServiceable { get; init; }

    /// <summary>AI credits charged for this interaction.</summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Only Success and ErrorMessage are set; every other field keeps its default, so
    /// CreditsCharged is 0 and LocomotiveServiceable is false on an error result.
    /// </summary>
    public static DiagnosticResult Error(string message) => new() { Success = false, ErrorMessage = message };
}

/// <summary>A natural-language request to repair a diagnosed problem on a locomotive.</summary>
public record RepairRequest
{
    public string LocomotiveId { get; init; } = string.Empty;
    public string RepairType { get; init; } = string.Empty;
    /// <summary>
    /// Null when the repair is requested without pointing at an earlier diagnosis.
    /// </summary>
    public string? DiagnosisReference { get; init; }
}

/// <summary>The outcome of a model-run repair.</summary>
public record RepairResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public bool RepairComplete { get; init; }
    public int TimeSpentMinutes { get; init; }
    public string NarrativeSummary { get; init; } = string.Empty;
    public bool LocomotiveReturnedToService { get; init; }

    /// <summary>AI credits charged for this interaction.</summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Leaves RepairComplete and LocomotiveReturnedToService false and CreditsCharged 0, so an
    /// error never reports a returned locomotive or a charge.
    /// </summary>
    public static RepairResult Error(string message) => new() { Success = false, ErrorMessage = message };
}
