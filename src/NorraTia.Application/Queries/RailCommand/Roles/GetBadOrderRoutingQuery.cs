using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Pulls BadOrder events for the routing API. Optionally filters to locomotive-category
/// equipment only.
/// </summary>
public record GetBadOrderRoutingQuery
    : IQuery<Result<IReadOnlyList<BadOrderRoutingDto>>>
{
    /// <summary>
    /// Defaults to false, which returns all equipment categories rather than locomotives only.
    /// </summary>
    public bool LocomotivesOnly { get; init; }
}
