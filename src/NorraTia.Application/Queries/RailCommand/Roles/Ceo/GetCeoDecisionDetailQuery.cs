using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Ceo;

/// <summary>
/// Detail lane for an Executive Commander (CEO) action — the selected brief item.
/// </summary>
public record GetCeoDecisionDetailQuery : IQuery<Result<CeoDecisionDetailDto>>
{
    /// <summary>
    /// This can be Guid.Empty when the selected brief item is the generic standing one.
    /// </summary>
    public Guid ItemId { get; init; }

    /// <summary>
    /// This defaults to an empty string, never null.
    /// </summary>
    public string Tag { get; init; } = string.Empty;
}
