using NorraTia.Domain.RailCommand.Commands;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Safety;

/// <summary>
/// Decides whether a command is safe to send to the layout.
/// </summary>
public interface IInterlockingKernel
{
    SafetyResult Evaluate(OperationsCommand command, LayoutState state, LayoutTopology topology, AuthorityContext authorities);
}
