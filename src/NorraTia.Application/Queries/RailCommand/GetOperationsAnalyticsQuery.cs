using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Composite read used by the post-trip "Operations Report" screen.
/// </summary>
public class GetOperationsAnalyticsQuery : IQuery<OperationsAnalyticsDto>
{
    public Guid LayoutId { get; set; }
    /// <summary>
    /// Defaults to "all" when the caller sets no period.
    /// </summary>
    public string TimePeriod { get; set; } = "all";
}
