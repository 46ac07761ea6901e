namespace NorraTia.Application.Interfaces;

/// <summary>
/// What the player asking NPC inspector to do.
/// Like a kid telling you "Check my cars please" - this is the format of the question.
/// </summary>
public record NpcCarInspectionRequest
{
    /// <summary>
    /// A reporting mark we wanna check
    /// </summary>
    public string ReportingMark { get; init; } = string.Empty;

    /// <summary>
    /// If we want to check a specific car type instead of the whole train.
    /// Not required. If empty, inspector check every car and find whatever wrong.
    /// </summary>
    public string CarType { get; init; } = string.Empty;

    /// <summary>
    /// What the player heard or saw, so the NPC can look closer at the specific car.
    /// </summary>
    public string ReportedIssue { get; init; } = string.Empty;

    /// <summary>
    /// How thorough the NPC should be.
    /// </summary>
    public InspectionFocus Focus { get; init; } = InspectionFocus.Full;
}

/// <summary>
/// One car the inspector look at during inspection.
/// Contain the car number info and what is known about this car.
/// </summary>
public record NpcCarForInspection
{
    /// <summary>
    /// The AAR reporting mark of the car (ex. "BNSF", "NYC", "WP") and car number.
    /// </summary>
    public string ReportingMark { get; init; } = string.Empty;

    /// <summary>
    /// What type of car this is.
    /// </summary>
    public string CarType { get; init; } = string.Empty;

    /// <summary>
    /// Where car live in the train, counted from the front.
    /// </summary>
    public int PositionInTrain { get; init; }

    /// <summary>
    /// How long the car has been in service, in days.
    /// </summary>
    public int AgeDays { get; init; }

    /// <summary>
    /// How many miles the car run since the last inspection.
    /// This is like an oil change meter for the car in real railroad.
    /// </summary>
    public int MilesSinceLastInspection { get; init; }

    /// <summary>
    /// Is the car loaded with freight?
    /// </summary>
    public bool IsLoaded { get; init; }

    /// <summary>
    /// Is the car carrying hazardous materials?
    /// </summary>
    public bool IsHazmat { get; init; }

    /// <summary>
    /// Any known issue from the last inspection.
    /// </summary>
    public string LastKnownIssue { get; init; } = string.Empty;
}

/// <summary>
/// When the NPC inspector walk past the cars, he write down what he find and report it to the player. This is that report.
/// It contain the defects found, whether the train can depart, and the credits charged for his labor.
/// </summary>
public record NpcCarInspectionResult
{

    /// <summary>
    /// We done running the inspection or something happen?
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// If it failed this can help player to understand why.
    /// </summary>
    public string ErrorMessage { get; init; }

    /// <summary>
    /// How many cars the inspector look at.
    /// </summary>
    public int CarsInspected { get; init; }

    /// <summary>
    /// NPC checked # defects across all cars.
    /// </summary>
    public int DefectsFound { get; init; }

    /// <summary>
    /// How many of the defects found are critical.
    /// </summary>
    public int CriticalDefects { get; init; }

    /// <summary>
    /// Every defect the inspector found.
    /// Empty when the train is entirely clean.
    /// </summary>
    public List<NpcCarDefectReport> Defects { get; init; } = new();

    /// <summary>
    /// True if the train is cleared for departure.
    /// </summary>
    public bool TrainClearedForDeparture { get; init; }

    /// <summary>
    /// What the inspector say about the train in his own words.
    /// </summary>
    public string NarrativeSummary { get; init; } = string.Empty;

    /// <summary>
    /// The credits charged for the inspection.
    /// </summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Creates a failed result with the given message.
    /// </summary>
    public static NpcCarInspectionResult Error(string message)
    {
        // Only Success and ErrorMessage are set here, so every count and CreditsCharged stay at
        // zero, Defects stays an empty list and TrainClearedForDeparture stays false. A failed
        // inspection therefore never reads as cleared and never charges credits, and callers can
        // walk Defects without a null check.
        return new NpcCarInspectionResult { Success = false, ErrorMessage = message };
    }
}

/// <summary>
/// One defect the inspector found on a car.
/// </summary>
public record NpcCarDefectReport
{
    /// <summary>
    /// Was the defect report produced without problem?
    /// </summary>
    public bool Success { get; init; } = true;

    /// <summary>
    /// If it failed this can help player to understand why.
    /// </summary>
    public string ErrorMessage { get; init; }

    /// <summary>
    /// The reporting mark of the car with the defect.
    /// </summary>
    public string ReportingMark { get; init; } = string.Empty;

    /// <summary>
    /// What kind of defect this is.
    /// </summary>
    public string DefectType { get; init; } = string.Empty;

    /// <summary>
    /// What the inspector see.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// How bad the defect is.
    /// </summary>
    public NpcDefectSeverity Severity { get; init; }

    /// <summary>
    /// True if the car must be set out of the train for repair.
    /// </summary>
    public bool RequiresSetOut { get; init; }

    /// <summary>
    /// What the repair is expected to take.
    /// </summary>
    public string RepairEstimate { get; init; }

    /// <summary>
    /// The credits charged for this defect.
    /// </summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Creates a failed defect report with the given message.
    /// </summary>
    public static NpcCarDefectReport Error(string message)
    {
        // Success has to be set to false here because the property starts out true, unlike the
        // result record where a plain new instance already counts as failed. Severity keeps the
        // enum's default value, RequiresSetOut stays false, CreditsCharged stays zero, and
        // RepairEstimate is left null because it has no initializer, so code that shows a failed
        // defect should check Success before it reads those fields.
        return new NpcCarDefectReport { Success = false, ErrorMessage = message };
    }
}
