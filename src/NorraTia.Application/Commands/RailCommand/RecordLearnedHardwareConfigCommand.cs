/*
 * Carries one discovery turn's result for a connection: the driver settings that were tried, the
 * capability flags found and the outcome. Outcome defaults to ConnectFailed, so a command that
 * never sets it records a failure.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Records what one discovery turn learned about a connection — verified or failed.
/// </summary>
public class RecordLearnedHardwareConfigCommand : ICommand<RecordLearnedHardwareConfigResult>
{
    public Guid   ConnectionId    { get; set; }
    /// <summary>
    /// The null! initialiser only silences nullable warnings, so callers must set this value along
    /// with the other two strings.
    /// </summary>
    public string DriverType      { get; set; } = null!;
    public string ConnectionString { get; set; } = null!;
    public string DriverConfig    { get; set; } = null!;
    public bool   CanTrackPower   { get; set; }
    public bool   CanLocoControl  { get; set; }
    public bool   CanTurnoutControl { get; set; }
    public bool   CanDetection    { get; set; }
    public bool   CanSignalControl { get; set; }
    public bool   CanRailCom      { get; set; }
    public bool   CanProgramming  { get; set; }
    public HardwareLearnState Outcome { get; set; } = HardwareLearnState.ConnectFailed;
    public string? Note { get; set; }
}
