using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

// COO executive snapshot query, keyed by era code (empty by default).
public record GetCooKpiSnapshotQuery : IQuery<Result<CooKpiSnapshotDto>>
{
    /// <summary>
    /// Starts empty rather than null, so handlers can compare or look it up without a null check.
    /// </summary>
    public string EraCode { get; init; } = string.Empty;
}
