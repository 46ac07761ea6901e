using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Engineering;

/// <summary>
/// Engineering KPIs for the VP dashboard, scoped to a layout and an era.
/// </summary>
public record GetVpEngineeringDashboardKpisQuery : IQuery<Result<VpEngineeringKpisDto>>
{
    public Guid LayoutId { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so handlers see a string even when no era is given.
    /// </summary>
    public string EraCode { get; init; } = string.Empty;
}
