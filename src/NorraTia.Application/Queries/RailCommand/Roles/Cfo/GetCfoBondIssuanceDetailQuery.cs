/*
 * Request for one CFO bond-issuance item, naming it by item id plus a free-form tag that defaults
 * to empty.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cfo;

/// <summary>
/// CFO → bond-issuance item drill-in.
/// </summary>
public record GetCfoBondIssuanceDetailQuery : IQuery<Common.Result<DTOs.RailCommand.Roles.CfoBondIssuanceDetailDto>>
{
    public Guid ItemId { get; init; }

    public string Tag { get; init; } = string.Empty;
}
