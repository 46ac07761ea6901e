using NorraTia.Application.DTOs.RollingStock;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// Query to get a rolling stock item by ID
/// </summary>
public class GetRollingStockByIdQuery : IQuery<RollingStockDto>
{
    /// <summary>
    /// Settable, so the id may change after the query is built.
    /// </summary>
    public Guid Id { get; set; }

    public GetRollingStockByIdQuery(Guid id)
    {
        Id = id;
    }
}
