/*
 * Holds the read-only figures for the Command Center dashboard: six counts, a list of recently
 * operated rolling stock and a list of trains, all set once through init accessors. Both lists
 * start as empty collections, so a consumer can enumerate them even when the producer supplies
 * nothing.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Transport-layer summary DTO for the RailCommand Command Center dashboard.
/// Not an entity. Contains zero business logic.
/// </summary>
public sealed class CommandCenterDashboardDto
{
    public int     FleetCount       { get; init; }
    public int     LocomotiveCount  { get; init; }
    public int     WithDccCount     { get; init; }
    public int     ActiveCount      { get; init; }
    public int     MaintenanceCount { get; init; }
    public int     TrainCount       { get; init; }
    public List<RecentlyOperatedItemDto> RecentlyOperated { get; init; } = [];
    public List<CommandCenterTrainDto>   Trains           { get; init; } = [];
}

public sealed class RecentlyOperatedItemDto
{
    public Guid              Id           { get; init; }
    public string            DisplayName  { get; init; } = "";
    public RollingStockType  Type         { get; init; }
    public DateTime          LastOperated { get; init; }
}

public sealed class CommandCenterTrainDto
{
    public Guid     Id          { get; init; }
    public string   Name        { get; init; } = "";
    public string?  Symbol      { get; init; }
    /// <summary>
    /// This is nullable, so a train with no address carries null instead of a zero that could be
    /// read as a real address.
    /// </summary>
    public int?     DccAddress  { get; init; }
    public int      ConsistCount { get; init; }
    public string?  TrainType   { get; init; }
}
