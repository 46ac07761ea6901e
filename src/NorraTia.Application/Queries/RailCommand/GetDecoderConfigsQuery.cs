/*
 * Query for decoder configurations of several rolling stock ids, empty by default.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetDecoderConfigsQuery : IQuery<List<DTOs.RailCommand.DecoderConfigDto>>
{
    public IReadOnlyCollection<Guid> RollingStockIds { get; init; } = Array.Empty<Guid>();
}
