using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Commands;

/// <summary>
/// Sends an arbitrary binary packet to a DCC system serial port.
/// Used by Handtest tools for direct hardware testing.
/// </summary>
public sealed class RawHardwareCommand : OperationsCommand
{
    public string Protocol { get; }   // "dcc_ex" or "fka"
    public string CommandData { get; }

    public RawHardwareCommand(string protocol, string commandData)
    {
        Protocol = protocol;
        CommandData = commandData;
    }

    /// <summary>
    /// Produces no events, so packets sent this way leave no trace in the event log.
    /// </summary>
    public override IReadOnlyList<OperationsEvent> ToEvents(LayoutState state)
        => [];
}
