using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class ListStagingYardsQuery : IQuery<ListStagingYardsResult>
{
    public Guid LayoutId { get; set; }
}

