/*
 * Records that describe the state of one interlocking plant: layout and tower identity, era, game
 * time and weather, with lists of levers, signals, locked routes and movements. Record equality
 * compares the list properties by reference, so two contexts that hold equal but separate lists
 * are not equal.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

public record InterlockingContext
{
    public Guid LayoutId { get; init; }
    public string TowerName { get; init; } = string.Empty;
    public string PlantName { get; init; } = string.Empty;
    public RailroadEra Era { get; init; }
    public DateTime GameTime { get; init; }
    public string Weather { get; init; }
    /// <summary>
    /// Each list starts empty rather than null unless an initializer replaces it.
    /// </summary>
    public List<LeverInfo> Levers { get; init; } = new();
    public List<PlantSignalInfo> Signals { get; init; } = new();
    public List<LockedRouteInfo> LockedRoutes { get; init; } = new();
    public List<PlantMovementInfo> Movements { get; init; } = new();
}

public record LeverInfo
{
    public int LeverNumber { get; init; }
    public LeverType Type { get; init; }
    public LeverPosition Position { get; init; }
    public bool IsLocked { get; init; }
    public string Controls { get; init; }
}

public record PlantSignalInfo
{
    public string SignalId { get; init; } = string.Empty;
    public string SignalName { get; init; } = string.Empty;
    public PlantSignalAspect Aspect { get; init; }
    public string GovernsRoute { get; init; }
}
