/*
 * Asks for a graph node to move to new world X and Y coordinates, answered with a bool.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class MoveGraphNodeCommand : ICommand<bool>
{
    public Guid NodeId { get; set; }
    public double NewWorldX { get; set; }
    public double NewWorldY { get; set; }
}
