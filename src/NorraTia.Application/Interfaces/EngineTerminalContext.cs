/*
 * Carries a snapshot of one engine terminal on a layout: era, game time, weather, the locomotives
 * present with their servicing state, facility names, outbound power assignments and a ready-track
 * target. All properties are init-only, so a context is filled in once when it is created.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Minimal context describing the state of an engine terminal on a game map.
/// </summary>
public record EngineTerminalContext
{
    public Guid LayoutId { get; init; }
    public string TerminalName { get; init; } = string.Empty;
    public RailroadEra Era { get; init; }
    public DateTime GameTime { get; init; }
    public string Weather { get; init; } = string.Empty;

    public List<TerminalLocomotive> Locomotives { get; init; } = new();
    public List<string> Facilities { get; init; } = new(); // e.g. "Roundhouse", "Ready Track 1"
    public List<PowerAssignmentInfo> OutboundAssignments { get; init; } = new();
    public int ReadyTrackTarget { get; init; }
}

public record TerminalLocomotive
{
    public string LocomotiveId { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public LocomotivePowerType PowerType { get; init; }
    public string CurrentLocation { get; init; } = string.Empty;
    
    /// <summary>
    /// Supplies default to full and inspection to current, so a locomotive created without these
    /// values reads as fully serviced.
    /// </summary>
    public double FuelPercent { get; init; } = 100;
    public double SandPercent { get; init; } = 100;
    public double WaterPercent { get; init; } = 100;
    public bool LubeDue { get; init; }
    public bool InspectionCurrent { get; init; } = true;
    public bool BadOrdered { get; init; }
    /// <summary>
    /// Readiness is its own flag and is not derived from the supply, lube, inspection or bad-order
    /// fields above.
    /// </summary>
    public bool IsReadyForService { get; init; }
}
