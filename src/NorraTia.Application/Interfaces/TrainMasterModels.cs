namespace NorraTia.Application.Interfaces;

/// <summary>
/// TrainMaster action model.
/// </summary>
public record TrainMasterAction
{
    /// <summary>Action key (e.g., "CLEAR_TRAIN", "OPEN_DISPATCHER").</summary>
    public string ActionType { get; init; } = string.Empty;

    /// <summary>Display priority (higher = shown first).</summary>
    public int Priority { get; init; } = 0;

    /// <summary>Human-readable description.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Target train ID (if applicable).</summary>
    public string? TargetTrain { get; init; }

    /// <summary>Target crew member ID (if applicable).</summary>
    public string? TargetCrew { get; init; }
}

/// <summary>
/// TrainMaster tool metadata.
/// </summary>
public record TrainMasterTool
{
    /// <summary>
    /// Tool fields carry no validation; an empty Name is the default and is not rejected here.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a tool built without setting this counts as available.
    /// </summary>
    public bool AvailableInEra { get; init; } = true;
}
