/*
 * Returns the museums a user has favorited, optionally narrowed by a search term. The handler runs
 * two read-only queries. First it collects the user's favorite museum ids. Then it loads matching
 * Organization rows of type Museum that are not soft-deleted, filters them by name or city, sorts
 * them by name and projects them into MuseumListDto. Any exception is logged with the user id and
 * rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Museums;

/// <summary>
/// Get a user's favorited museums
/// </summary>
public class GetUserFavoriteMuseumsQuery : IQuery<List<MuseumListDto>>
{
    public Guid UserId { get; set; }
    public string? SearchTerm { get; set; }
}

/// <summary>
/// Handler for getting user's favorite museums
/// </summary>
public class GetUserFavoriteMuseumsQueryHandler : IQueryHandler<GetUserFavoriteMuseumsQuery, List<MuseumListDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetUserFavoriteMuseumsQueryHandler> _logger;

    public GetUserFavoriteMuseumsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetUserFavoriteMuseumsQueryHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<List<MuseumListDto>> HandleAsync(
        GetUserFavoriteMuseumsQuery query,
        CancellationToken cancellationToken = default)
    {
        // The catch only adds a log entry; callers still receive the original exception.
        try
        {
            // Get the list of museum IDs that the user has favorited
            var favoriteMuseumIds = await _context.UserMuseumFavorites
                .AsNoTracking()
                .Where(f => f.UserId == query.UserId)
                .Select(f => f.MuseumId)
                .ToListAsync(cancellationToken);

            // With no favorites the second query is skipped and an empty list is returned;
            // favorites whose organization is soft-deleted or is not a museum are dropped silently
            // by the filter below.
            if (!favoriteMuseumIds.Any())
            {
                return new List<MuseumListDto>();
            }

            // Query for the actual museums
            var queryable = _context.Organizations
                .AsNoTracking()
                .Where(o => o.Type == OrganizationType.Museum &&
                           o.DeletedAt == null &&
                           favoriteMuseumIds.Contains(o.Id));

            if (!string.IsNullOrWhiteSpace(query.SearchTerm))
            {
                // Both sides are lowercased, so the match is a case-insensitive substring test on
                // name or city; for example, a term of "york" matches a city of "New York", while
                // a null City never matches.
                var searchLower = query.SearchTerm.ToLower();
                queryable = queryable.Where(o =>
                    o.Name.ToLower().Contains(searchLower) ||
                    (o.City != null && o.City.ToLower().Contains(searchLower)));
            }

            // IsFavorited is hard-set to true because every row came from the user's favorite ids;
            // CollectionSize is taken from the rolling-stock count.
            return await queryable
                .OrderBy(o => o.Name)
                .Select(o => new MuseumListDto
                {
                    Id = o.Id,
                    Name = o.Name,
                    City = o.City,
                    Country = o.Country,
                    AddressLine1 = o.AddressLine1,
                    State = o.State,
                    PostalCode = o.PostalCode,
                    CollectionSize = o.CollectionSizeRollingStock,
                    RosterPublic = o.RosterPublic,
                    Latitude = o.Latitude,
                    Longitude = o.Longitude,
                    IsFavorited = true
                })
                .ToListAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching favorite museums for user {UserId}", query.UserId);
            throw;
        }
    }
}
