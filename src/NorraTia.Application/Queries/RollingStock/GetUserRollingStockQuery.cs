/*
 * Carries the options for fetching a list of rolling stock DTOs: whether to leave out listed
 * items, plus an optional page size.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

public class GetUserRollingStockQuery : IQuery<List<RollingStockDto>>
{
    public bool ExcludeListedItems { get; set; }
    public int? PageSize { get; set; }
}
