/*
 * Returns one page of museum organisations that are not soft-deleted, filtered by visibility,
 * search text, country, roster status and coordinates, together with facet data for the filter UI.
 * The handler builds a single deferred query and runs a count over it before sorting and paging.
 * Two further queries read available countries and roster-status counts, but only over public
 * museums, so they ignore the requester's memberships and the active filters. After the page is
 * loaded, one more query marks the requester's favourites on the returned items. Any failure is
 * logged and rethrown.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Museums;

/// <summary>
/// Reads through the injected context without tracking, so nothing it loads is meant to be saved
/// back.
/// </summary>
public class GetMuseumsQueryHandler : IQueryHandler<GetMuseumsQuery, MuseumSearchResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetMuseumsQueryHandler> _logger;

    public GetMuseumsQueryHandler(IApplicationDbContext context, ILogger<GetMuseumsQueryHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Every query runs against the same context in sequence, with no parallel awaits.
    /// </summary>
    public async Task<MuseumSearchResult> HandleAsync(GetMuseumsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Start with base query for museums
            var museumsQuery = _context.Organizations
                .AsNoTracking()
                .Where(o => o.Type == OrganizationType.Museum &&
                           o.DeletedAt == null);

            // Apply visibility filter: public museums or those the requester belongs to
            var requesterId = query.UserId;
            // The membership check is a correlated subquery. When UserId is null, the second
            // branch is false and only museums with AllowPublicView pass. A non-deleted membership
            // reveals a private museum to its member.
            museumsQuery = museumsQuery.Where(o =>
                o.AllowPublicView ||
                (requesterId.HasValue && _context.OrganizationMemberships
                    .Any(m => m.OrganizationId == o.Id &&
                             m.UserId == requesterId.Value &&
                             m.DeletedAt == null))
            );

            // Apply search filter
            if (!string.IsNullOrWhiteSpace(query.SearchTerm))
            {
                // Both sides are lowercased, so matching is case-insensitive whatever the database
                // collation is. A term such as "ber" matches either the name or a non-null city.
                var searchLower = query.SearchTerm.ToLower();
                museumsQuery = museumsQuery.Where(o =>
                    o.Name.ToLower().Contains(searchLower) ||
                    (o.City != null && o.City.ToLower().Contains(searchLower)));
            }

            // Apply country filter
            if (!string.IsNullOrWhiteSpace(query.Country))
            {
                // This is an exact equality with no case folding, unlike the search filter above.
                museumsQuery = museumsQuery.Where(o => o.Country == query.Country);
            }

            // Apply roster filter
            if (!string.IsNullOrWhiteSpace(query.RosterPublic))
            {
                // The roster filter compares RosterPublic exactly, just as the country filter
                // does.
                museumsQuery = museumsQuery.Where(o => o.RosterPublic == query.RosterPublic);
            }

            // Apply coordinates filter
            if (query.OnlyWithCoordinates)
            {
                // A museum needs both Latitude and Longitude to pass, which suits map views that
                // plot every returned item.
                museumsQuery = museumsQuery.Where(o => o.Latitude.HasValue && o.Longitude.HasValue);
            }

            // Get total count before pagination
            var totalCount = await museumsQuery.CountAsync(cancellationToken);

            // Get available countries for filter
            var availableCountries = await _context.Organizations
                .AsNoTracking()
                .Where(o => o.Type == OrganizationType.Museum &&
                           o.DeletedAt == null &&
                           o.AllowPublicView &&
                           o.Country != null)
                .Select(o => o.Country!)
                .Distinct()
                .OrderBy(c => c)
                .ToListAsync(cancellationToken);

            // Get roster status counts for filter badges
            var rosterStatusCounts = await _context.Organizations
                .AsNoTracking()
                .Where(o => o.Type == OrganizationType.Museum &&
                           o.DeletedAt == null &&
                           o.AllowPublicView &&
                           o.RosterPublic != null)
                .GroupBy(o => o.RosterPublic!)
                .Select(g => new { Status = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Status, x => x.Count, cancellationToken);

            // Sort by country or city (then name), default by name
            museumsQuery = query.SortBy?.ToLower() switch
            {
                "country" => query.SortDescending
                    ? museumsQuery.OrderByDescending(o => o.Country).ThenBy(o => o.Name)
                    : museumsQuery.OrderBy(o => o.Country).ThenBy(o => o.Name),
                "city" => query.SortDescending
                    ? museumsQuery.OrderByDescending(o => o.City).ThenBy(o => o.Name)
                    : museumsQuery.OrderBy(o => o.City).ThenBy(o => o.Name),
                _ => query.SortDescending
                    ? museumsQuery.OrderByDescending(o => o.Name)
                    : museumsQuery.OrderBy(o => o.Name)
            };

            // Apply pagination
            var skip = (query.PageNumber - 1) * query.PageSize;
            // Skip and Take run after the ordering chosen above. With PageNumber 3 and PageSize
            // 20, skip is 40 and rows 41–60 are returned. In descending country or city sorts, the
            // name tie-break stays ascending. The projection sets IsFavorited to false by default.
            var museums = await museumsQuery
                .Skip(skip)
                .Take(query.PageSize)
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
                    IsFavorited = false
                })
                .ToListAsync(cancellationToken);

            // Check which museums are favorited by the current user
            if (query.UserId.HasValue && museums.Any())
            {
                // Only ids from the current page are sent. This gives one IN-style query instead
                // of one lookup per museum.
                var museumIds = museums.Select(m => m.Id).ToList();
                var favoritedMuseumIds = await _context.UserMuseumFavorites
                    .AsNoTracking()
                    .Where(f => f.UserId == query.UserId.Value && museumIds.Contains(f.MuseumId))
                    .Select(f => f.MuseumId)
                    .ToListAsync(cancellationToken);

                foreach (var museum in museums)
                {
                    // This overwrites the default false for each museum whose id appears among the
                    // requester's favourites.
                    museum.IsFavorited = favoritedMuseumIds.Contains(museum.Id);
                }
            }

            // TotalCount is the filtered count taken before paging. It is not the length of
            // Museums.
            return new MuseumSearchResult
            {
                Museums = museums,
                TotalCount = totalCount,
                PageNumber = query.PageNumber,
                PageSize = query.PageSize,
                AvailableCountries = availableCountries,
                RosterStatusCounts = rosterStatusCounts
            };
        }
        catch (Exception ex)
        {
            // Only the search term and country go into the log. The bare throw keeps the original
            // exception and stack trace for the caller.
            _logger.LogError(ex, "Error fetching museums with filters: Search={Search}, Country={Country}",
                query.SearchTerm, query.Country);
            throw;
        }
    }
}
