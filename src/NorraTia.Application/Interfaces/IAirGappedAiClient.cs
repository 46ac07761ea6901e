namespace NorraTia.Application.Interfaces;

/// <summary>
/// Request for generating a yard classification worksheet plan.
/// </summary>
public record YardClassificationPlanRequest : AirGappedFormRequestBase
{
    /// <summary>
    /// Yard name.
    /// </summary>
    public string YardName { get; init; } = string.Empty;

    /// <summary>
    /// Number of tracks in the yard.
    /// </summary>
    public int TrackCount { get; init; } = 8;

    /// <summary>
    /// Track names.
    /// </summary>
    public List<string> TrackNames { get; init; } = new();

    /// <summary>
    /// Number of game-clock sheets to generate.
    /// </summary>
    public int SheetCount { get; init; } = 5;

    /// <summary>
    /// Include cars received/dispatched tally.
    /// </summary>
    public bool IncludeCarCountTally { get; init; } = true;
}

/// <summary>
/// Request for generating a complete simulated session packet.
/// </summary>
public record SessionPacketRequest : AirGappedFormRequestBase
{
    /// <summary>
    /// Train order form to include.
    /// </summary>
    public TrainOrderFormRequest? TrainOrders { get; init; }

    /// <summary>
    /// Track warrant form to include.
    /// </summary>
    public TrackWarrantFormRequest? TrackWarrants { get; init; }

    /// <summary>
    /// Game-clock sheet to include.
    /// </summary>
    public GameClockSheetRequest? GameClockSheet { get; init; }

    /// <summary>
    /// Yard classification plan to include.
    /// </summary>
    public YardClassificationPlanRequest? YardClassificationPlan { get; init; }
}
