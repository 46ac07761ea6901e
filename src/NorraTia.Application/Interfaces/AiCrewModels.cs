using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// The Head Conductor's full decision package for a situation reported by the
/// crew. Produced by <see cref="IHeadConductorService" />.
/// </summary>
public record ConductorDecisionResult
{
    /// <summary>
    /// Defaults to false, so any result built with an initializer must set Success = true itself or
    /// it reads as a failure.
    /// </summary>
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>Short verdict — e.g. "PROCEED", "STOP", "INSPECT", "APPROVED".</summary>
    public string Decision { get; init; } = string.Empty;

    /// <summary>Plain-language explanation of why, in the crew member's era voice.</summary>
    public string Reasoning { get; init; }

    /// <summary>Concrete, ordered actions for the crew to take.</summary>
    public List<ConductorAction> Actions { get; init; } = new();

    /// <summary>What to call the dispatcher or tower (empty if nothing to report).</summary>
    public string? RadioCallToDispatcher { get; init; }

    /// <summary>A direct instruction to the locomotive engineer.</summary>
    public string? InstructionToEngineer { get; init; }

    /// <summary>
    /// Stays 0 on results from Error.
    /// </summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Only Success and ErrorMessage are set here, so Decision stays empty, Actions stays an empty
    /// list and CreditsCharged stays 0.
    /// </summary>
    public static ConductorDecisionResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message,
    };
}

/// <summary>One concrete action in a <see cref="ConductorDecisionResult" />.</summary>
public record ConductorAction
{
    /// <summary>Action kind — e.g. "OPEN_VALVE", "STOP_TRAIN", "CALL_DISPATCHER", "PROCEED", "INSPECT".</summary>
    public string ActionType { get; init; } = string.Empty;

    /// <summary>1 = highest priority.</summary>
    public int Priority { get; init; }

    public string Description { get; init; } = string.Empty;

    /// <summary>The car or location the action targets, if any.</summary>
    public string? TargetCar { get; init; }

    /// <summary>Free-text location detail, if the action is location-specific.</summary>
    public string? TargetLocation { get; init; }
}

/// <summary>
/// Result of verifying a consist's waybills, worked the way a conductor does
/// before leaving an on-line station. Produced by <see cref="IHeadConductorService" />.
/// </summary>
public record WaybillCheckResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    public int TotalWaybills { get; init; }

    /// <summary>Cars to set out at the next station on the run.</summary>
    public int SetOutsAtNextStation { get; init; }

    /// <summary>Cars to pick up at the next station on the run.</summary>
    public int PickUpsAtNextStation { get; init; }

    /// <summary>Findings that need attention before the train leaves — mismatched consignments, missing pads, stale free time.</summary>
    public List<string> Issues { get; init; } = new();

    /// <summary>The check as the conductor would read it back to the engineer.</summary>
    public string NarrativeSummary { get; init; } = string.Empty;

    public int CreditsCharged { get; init; }

    /// <summary>
    /// An error result has zero set-outs, zero pick-ups and no Issues, which looks like a clean
    /// check unless Success is read first.
    /// </summary>
    public static WaybillCheckResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message,
    };
}

/// <summary>
/// Result of running an air-brake terminal test. Produced by <see cref="IHeadConductorService" />.
/// </summary>
public record BrakeTestResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Error leaves this at the enum's zero value, not the test that was asked for.
    /// </summary>
    public BrakeTestType TestType { get; init; }

    /// <summary>
    /// Separate from Success, which says whether the test produced a result at all. Error leaves
    /// this false too, so check Success before treating false as a failed brake test.
    /// </summary>
    public bool TestPassed { get; init; }

    /// <summary>Brake-pipe pressure reading, in psi.</summary>
    public int BrakePipePsi { get; init; }

    public int CarsTestedCount { get; init; }

    /// <summary>
    /// Set on its own and not counted from DefectDetails, so nothing here keeps the two in step.
    /// </summary>
    public int DefectsFound { get; init; }

    public List<string> DefectDetails { get; init; } = new();

    public string NarrativeSummary { get; init; } = string.Empty;

    public int CreditsCharged { get; init; }

    public static BrakeTestResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message,
    };
}

/// <summary>An equipment item on a crew member's card, gated by their era.</summary>
public record CrewTool
{
    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to NpcRole's zero value when not set.
    /// </summary>
    public NpcRole ForRole { get; init; }

    /// <summary>True when the era's technology is far enough along for the crew to carry and use this.</summary>
    public bool AvailableInEra { get; init; } = true;
}
