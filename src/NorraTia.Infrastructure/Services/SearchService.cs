using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// <see cref="ISearchService"/> over the tenant's rolling stock in the database: a case-insensitive
/// substring match on road name, road number and locomotive class code.
/// </summary>
public class SearchService : ISearchService
{
    private readonly IApplicationDbContext _context;

    public SearchService(IApplicationDbContext context) => _context = context;

    public Task<List<Guid>> SearchRollingStockAsync(string query, int limit = 20, CancellationToken cancellationToken = default)
    {
        var term = query.Trim().ToLower();
        return _context.RollingStocks
            .Where(r => r.DeletedAt == null
                        && (r.RoadName.ToLower().Contains(term)
                            || (r.RoadNumber != null && r.RoadNumber.ToLower().Contains(term))
                            || (r.LocomotiveClassCode != null && r.LocomotiveClassCode.ToLower().Contains(term))))
            .OrderBy(r => r.RoadName).ThenBy(r => r.RoadNumber)
            .Select(r => r.Id)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }
}
