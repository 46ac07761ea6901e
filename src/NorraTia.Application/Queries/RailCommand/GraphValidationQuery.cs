/*
 * Names the layout whose tenant-scoped graph GraphValidationQueryHandler loads and validates into
 * a GraphValidationReport.
 */
using NorraTia.Domain.RailCommand.Routing;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GraphValidationQuery : IQuery<GraphValidationReport>
{
    public Guid LayoutId { get; set; }
}
