/*
 * Describes one hardware connection of a layout: its driver and connection string, display name,
 * capability flags, enable, auto-connect and ordering settings, and claim fields naming an
 * instance, a machine and a time.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public sealed class HardwareConnectionDto
{
    public Guid Id { get; init; }
    public Guid LayoutId { get; init; }
    public required string DriverType { get; init; }
    public required string ConnectionString { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// Every capability flag is a plain bool, so any flag the initializer leaves out reads false.
    /// </summary>
    public bool CanTrackPower { get; init; }
    public bool CanLocoControl { get; init; }
    public bool CanTurnoutControl { get; init; }
    public bool CanDetection { get; init; }
    public bool CanSignalControl { get; init; }
    public bool CanRailCom { get; init; }
    public bool CanProgramming { get; init; }
    public bool IsPrimary { get; init; }
    public bool IsEnabled { get; init; }
    public bool AutoConnect { get; init; }
    public int SortOrder { get; init; }
    public string? DriverConfig { get; init; }
    public bool IsClaimed { get; init; }
    public Guid? ClaimedByInstanceId { get; init; }
    public string? ClaimedByMachine { get; init; }
    public DateTime? ClaimedAt { get; init; }
    public string? LastModifiedSource { get; init; }
}
