using System;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Trainmaster / Yardmaster role: scorecard for one layout × transition era.
/// <c>WindowDays</c> is the lookback period.
/// </summary>
public record GetTrainmasterScorecardQuery : IQuery<Result<TrainmasterScorecardDto>>
{
    /// <summary>
    /// Together with EraCode, this selects the single layout and transition-era pair being scored.
    /// </summary>
    public Guid LayoutId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to a one-week lookback when not set.
    /// </summary>
    public int WindowDays { get; init; } = 7;
}
