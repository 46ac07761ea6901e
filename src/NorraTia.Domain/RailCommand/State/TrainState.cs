using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.State;

/// <summary>
/// A placed train: throttle, block, position on the track graph and the next signal ahead.
/// </summary>
public sealed class TrainState
{
    public Guid TrainId { get; }
    public string Name { get; }
    public int Speed { get; private set; }
    public Direction Direction { get; private set; } = Direction.Forward;
    public Guid? BlockId { get; private set; }

    public Guid? CurrentEdgeId { get; private set; }
    public Guid? CurrentNodeId { get; private set; }
    public GraphDirection? GraphDirection { get; private set; }
    public Guid? NextSignalId { get; private set; }
    public SignalAspect? NextSignalAspect { get; private set; }
    public BlockEnd? Facing { get; private set; }

    /// <summary>Blocks ahead on the train's route, in order; null when no route is known.</summary>
    public IReadOnlyList<Guid>? RouteAhead { get; private set; }

    private readonly List<TrainUnit> _units = [];

    /// <summary>The consist in position order, head end first.</summary>
    public IReadOnlyList<TrainUnit> Units => _units;

    // What the rule engine reads about the train's orders. The ops log does not carry these, so a
    // replayed train has no classification and no flags.
    public string? Classification { get; private set; }
    public int? Priority { get; private set; }
    public double? Tonnage { get; private set; }
    public double? Length { get; private set; }
    public bool HasAirBrakes { get; private set; }
    public bool HasCaboose { get; private set; }
    public bool IsExtra { get; private set; }
    public IReadOnlyList<string> Flags { get; private set; } = [];
    public double? HpPerTon { get; private set; }
    public double? BrakePercentage { get; private set; }
    public string? AuthorityType { get; private set; }
    public string? ScheduleName { get; private set; }

    private TrainState(Guid trainId, string? name, Guid? blockId)
    {
        TrainId = trainId;
        Name = name ?? string.Empty;
        BlockId = blockId;
    }

    /// <summary>
    /// A newly placed train stands still, facing forward.
    /// </summary>
    public static TrainState Create(Guid trainId, string? name = null, Guid? blockId = null) => new(trainId, name, blockId);

    public static TrainState FromSnapshot(Guid trainId, string name, int speed, Direction direction, Guid? blockId) =>
        new(trainId, name, blockId) { Speed = speed, Direction = direction };

    public void SetThrottle(int speed, Direction direction)
    {
        Speed = speed;
        Direction = direction;
    }

    /// <summary>
    /// Stopping keeps the direction, so the train moves off the same way.
    /// </summary>
    public void Stop() => Speed = 0;

    public void SetGraphPosition(Guid? edgeId, Guid? nodeId, GraphDirection? direction)
    {
        CurrentEdgeId = edgeId;
        CurrentNodeId = nodeId;
        GraphDirection = direction;
    }

    public void SetNextSignal(Guid? signalId, SignalAspect? aspect)
    {
        NextSignalId = signalId;
        NextSignalAspect = aspect;
    }

    public void SetFacing(BlockEnd? facing) => Facing = facing;

    /// <summary>
    /// Adds a unit to the consist, kept in <paramref name="position"/> order; units at the same
    /// position keep the order they were added in.
    /// </summary>
    public void AddUnit(TrainUnit unit, int position)
    {
        ArgumentNullException.ThrowIfNull(unit);
        int index = _units.FindLastIndex(u => u.Position <= position) + 1;
        _units.Insert(index, unit);
    }
}
