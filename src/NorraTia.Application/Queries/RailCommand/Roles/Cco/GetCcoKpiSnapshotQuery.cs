using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cco;

/// <summary>
/// Retrieves the CCO KPI snapshot for the current tenant.
/// </summary>
public record GetCcoKpiSnapshotQuery : IQuery<Result<CcoKpiSnapshotDto>>
{
    /// <summary>
    /// Defaults to empty when unset; it is not parsed in this file.
    /// </summary>
    public string EraCode { get; init; } = string.Empty;
}
