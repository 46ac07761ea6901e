/*
 * Holds a rail layout's planning state in records with init-only properties: routes list block ids
 * and required turnout positions, and blocks, turnouts and signals are looked up by id alongside
 * the active trains. Every collection defaults to empty, so an unset property is never null.
 */
namespace NorraTia.Application.RailCommand.AutoTrain.Planning;

public sealed record PlanningWorld
{
    public string LayoutId { get; init; } = string.Empty;
    public IReadOnlyList<PlanningRoute> Routes { get; init; } = new List<PlanningRoute>();
    /// <summary>
    /// Dictionary keys are separate from each record's own id property, and nothing here keeps them
    /// equal.
    /// </summary>
    public IReadOnlyDictionary<string, PlanningBlock> Blocks { get; init; }
        = new Dictionary<string, PlanningBlock>();
    public IReadOnlyDictionary<string, PlanningTurnout> Turnouts { get; init; }
        = new Dictionary<string, PlanningTurnout>();
    public IReadOnlyDictionary<string, PlanningSignal> Signals { get; init; }
        = new Dictionary<string, PlanningSignal>();
    /// <summary>
    /// Nothing ties this set to ActiveTrainVirtualAddresses, so a train may appear in one and not
    /// the other.
    /// </summary>
    public IReadOnlySet<string> ActiveTrainIds { get; init; } = new HashSet<string>();
    public IReadOnlyDictionary<string, int> ActiveTrainVirtualAddresses { get; init; }
        = new Dictionary<string, int>();
    public int? CandidateVirtualThrottleAddress { get; init; }
}

public sealed record PlanningRoute
{
    public string RouteId { get; init; } = string.Empty;
    public IReadOnlyList<string> BlockIds { get; init; } = new List<string>();
    public IReadOnlyDictionary<string, string> TurnoutPositions { get; init; } = new Dictionary<string, string>();
}

public sealed record PlanningBlock
{
    public string BlockId { get; init; } = string.Empty;
    public bool Occupied { get; init; }
    /// <summary>
    /// Set independently of Occupied, so an occupied block may have no train id.
    /// </summary>
    public string? OccupyingTrainId { get; init; }
    public int? MaxSpeedStep { get; init; }
    /// <summary>
    /// A block built without a type reads as "Mainline".
    /// </summary>
    public string ElementType { get; init; } = "Mainline";
    public bool Locked { get; init; }
}

public sealed record PlanningTurnout
{
    public string TurnoutId { get; init; } = string.Empty;
    public string CurrentPosition { get; init; } = string.Empty;
    public bool ConfirmedByHardware { get; init; }
}

public sealed record PlanningSignal
{
    public string SignalId { get; init; } = string.Empty;
    public string Aspect { get; init; } = string.Empty;
    public bool Held { get; init; }
}
