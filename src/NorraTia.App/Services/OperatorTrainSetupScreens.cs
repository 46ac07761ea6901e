namespace NorraTia.App.Services;

/// <summary>
/// A named step on the procedure strip's header.
/// </summary>
public sealed record ConductorProcedureStep(string StepKind, string Title, string Status)
{
    /// <summary>Resource key for the step's status color, derived from Status.</summary>
    public string StatusBrushKey => Status switch { "Done" => "RspOk", "Current" => "RspAccent", _ => "RspCreamDim" };

    /// <summary>The step's unicode glyph, derived from Status (done / current / upcoming).</summary>
    public string StatusGlyph => Status switch { "Done" => "✓", "Current" => "●", _ => "○" };
}

/// <summary>
/// One move on a conductor's switchlist: set out, pick up or spot a car.
/// </summary>
public sealed record ConductorSwitchlistCard(
    Guid CardId,
    string MoveKind,
    string CarReportingMark,
    string CarType,
    string LoadState,
    string Destination,
    string TrackPosition,
    string Note)
{
    /// <summary>
    /// Matching is case-sensitive, and any other MoveKind, including an empty or unknown one, is
    /// labelled SPOT.
    /// </summary>
    public string MoveKindLabel => MoveKind switch { "SetOut" => "SET OUT", "PickUp" => "PICK UP", _ => "SPOT" };

    /// <summary>
    /// Uses the same fallback as MoveKindLabel, so the two switches must keep the same cases.
    /// </summary>
    public string MoveKindBrushKey => MoveKind switch { "SetOut" => "RspAccent", "PickUp" => "RspOk", _ => "RspCreamMuted" };

    /// <summary>
    /// Empty fields are not skipped: "Boxcar", "" and "Yard 3" give "Boxcar ·  · Yard 3".
    /// </summary>
    public string DetailLine => $"{CarType} · {LoadState} · {Destination}";
}

/// <summary>
/// A train's summary for the conductor: its consist size, length, weight, brake status and next stop.
/// </summary>
public sealed record ConductorTrainSummary(
    Guid TrainId,
    string TrainSymbol,
    int CarCount,
    int LocomotiveCount,
    double LengthFeet,
    double TonsTotal,
    string BrakeStatus,
    string NextStopName);
