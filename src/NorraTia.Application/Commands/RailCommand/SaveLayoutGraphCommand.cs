/*
 * Carries a layout id with the graph nodes and edges to save; both lists default to empty.
 */
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class SaveLayoutGraphCommand : ICommand<bool>
{
    public Guid LayoutId { get; set; }
    public List<GraphNodeDto> Nodes { get; set; } = new();
    public List<GraphEdgeDto> Edges { get; set; } = new();
}
