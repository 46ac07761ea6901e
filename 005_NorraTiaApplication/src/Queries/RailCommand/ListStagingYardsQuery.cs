using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class ListStagingYardsQuery : IQuery<ListStagingYardsResult>
{
    public Guid LayoutId { get; set; }
}

public class ListStagingYardsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<StagingYardDto> Yards { get; set; } = new();
    public StagingYardSummaryDto Summary { get; set; } = new();
}
