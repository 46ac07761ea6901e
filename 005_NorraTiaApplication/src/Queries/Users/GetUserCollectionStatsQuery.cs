using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Users;

public class GetUserCollectionStatsResult
{
    public bool IsSuccess { get; set; } = true;
    public int TotalAssets { get; set; }
    public int Locomotives { get; set; }
    public int FreightCars { get; set; }
    public int PassengerCars { get; set; }
    /// <summary>
    /// Counts images across all of the user's items, not how many items have a photo.
    /// </summary>
    public int Photos { get; set; }
}

public class GetUserCollectionStatsQuery : IQuery<GetUserCollectionStatsResult>
{
    public Guid UserId { get; set; }
}

public class GetUserCollectionStatsQueryHandler : IQueryHandler<GetUserCollectionStatsQuery, GetUserCollectionStatsResult>
{
    private readonly IApplicationDbContext _context;

    public GetUserCollectionStatsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Runs five separate count queries one after another, so the figures can be slightly
    /// inconsistent if the collection changes between them.
    /// </summary>
    public async Task<GetUserCollectionStatsResult> HandleAsync(GetUserCollectionStatsQuery query, CancellationToken cancellationToken)
    {
        // Get total assets count
        var totalAssets = await _context.RollingStocks
            .Where(rs => rs.UserId == query.UserId)
            .CountAsync(cancellationToken);

        // Get counts by type
        var locomotives = await _context.RollingStocks
            .Where(rs => rs.UserId == query.UserId && rs.Type == RollingStockType.Locomotive)
            .CountAsync(cancellationToken);

        // Freight cars = Boxcar + Gondola + Hopper + Flatcar + Tanker
        var freightCarTypes = new[]
        {
            RollingStockType.Boxcar,
            RollingStockType.Gondola,
            RollingStockType.Hopper,
            RollingStockType.Flatcar,
            RollingStockType.Tanker
        };
        // Only these five types count as freight cars. Any type outside the freight and passenger
        // lists, apart from Locomotive, appears only in TotalAssets.
        var freightCars = await _context.RollingStocks
            .Where(rs => rs.UserId == query.UserId && freightCarTypes.Contains(rs.Type))
            .CountAsync(cancellationToken);

        // Passenger cars = Coach + Caboose (Caboose is more like passenger service)
        var passengerCarTypes = new[]
        {
            RollingStockType.Coach,
            RollingStockType.Caboose
        };
        // Caboose counts here rather than under freight, so the two lists must stay disjoint or
        // items would be counted twice.
        var passengerCars = await _context.RollingStocks
            .Where(rs => rs.UserId == query.UserId && passengerCarTypes.Contains(rs.Type))
            .CountAsync(cancellationToken);

        // Get photo count
        var totalPhotos = await _context.RollingStockImages
            .Where(img => _context.RollingStocks
                .Where(rs => rs.UserId == query.UserId)
                .Select(rs => rs.Id)
                .Contains(img.RollingStockId))
            .CountAsync(cancellationToken);

        // TotalAssets can be greater than the sum of the three type counts. A collector with no
        // items gets all zeros, not a failure.
        return new GetUserCollectionStatsResult
        {
            IsSuccess = true,
            TotalAssets = totalAssets,
            Locomotives = locomotives,
            FreightCars = freightCars,
            PassengerCars = passengerCars,
            Photos = totalPhotos
        };
    }
}
