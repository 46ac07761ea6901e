/*
 * Defines the request for a layout's mainline nodes offered as break-point choices, and the shape
 * of each option returned: node id, name and node type text.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetMainlineNodesForBreakPointQuery : IQuery<IReadOnlyList<MainlineNodeOptionDto>>
{
    public Guid LayoutId { get; set; }
}

public class MainlineNodeOptionDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string NodeType { get; set; } = string.Empty;
}
