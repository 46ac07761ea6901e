/*
 * A query with no parameters whose result is a list of rolling-stock DTOs.
 */
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

public class GetDraftAssetsQuery : IQuery<List<RollingStockDto>>
{
}
