/*
 * Query for one layout and era, expecting a Result holding a read-only list of crew district
 * statuses.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

public record GetCrewDistrictStatusQuery
    : IQuery<Result<IReadOnlyList<CrewDistrictStatusDto>>>
{
    public Guid LayoutId { get; init; }

    /// <summary>
    /// Defaults to empty, not null, when the initializer omits it.
    /// </summary>
    public string EraCode { get; init; } = string.Empty;
}
