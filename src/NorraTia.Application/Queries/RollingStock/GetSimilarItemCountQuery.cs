/*
 * Counts other rolling stock items that share a manufacturer and/or model number with a given
 * item. The handler starts from all RollingStocks except ExcludeItemId. It adds an equality filter
 * for each of Manufacturer and ModelNumber that is not blank, then runs one CountAsync.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

public class GetSimilarItemCountQuery : IQuery<SimilarItemCountResult>
{
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public Guid ExcludeItemId { get; set; }
}

public class SimilarItemCountResult
{
    public int SimilarItemCount { get; set; }
}

public class GetSimilarItemCountQueryHandler : IQueryHandler<GetSimilarItemCountQuery, SimilarItemCountResult>
{
    private readonly IApplicationDbContext _context;

    public GetSimilarItemCountQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<SimilarItemCountResult> HandleAsync(GetSimilarItemCountQuery query, CancellationToken cancellationToken = default)
    {
        // With neither field given there is nothing to match on, so the count is zero instead of
        // every other item.
        if (string.IsNullOrWhiteSpace(query.Manufacturer) && string.IsNullOrWhiteSpace(query.ModelNumber))
        {
            return new SimilarItemCountResult { SimilarItemCount = 0 };
        }

        var similarItemsQuery = _context.RollingStocks
            .Where(r => r.Id != query.ExcludeItemId);

        // The filters stack as AND. With Manufacturer set and ModelNumber whitespace-only, only
        // the manufacturer must match.
        if (!string.IsNullOrWhiteSpace(query.Manufacturer))
        {
            similarItemsQuery = similarItemsQuery.Where(r => r.Manufacturer == query.Manufacturer);
        }

        if (!string.IsNullOrWhiteSpace(query.ModelNumber))
        {
            similarItemsQuery = similarItemsQuery.Where(r => r.ModelNumber == query.ModelNumber);
        }

        var count = await similarItemsQuery.CountAsync(cancellationToken);

        return new SimilarItemCountResult { SimilarItemCount = count };
    }
}
