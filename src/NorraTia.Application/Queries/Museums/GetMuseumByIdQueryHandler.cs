/*
 * Loads one museum for display and returns null when it is missing, soft-deleted or hidden from
 * the viewer. One projected database query applies the visibility rule and builds the DTO with the
 * favorite fields left at their defaults. Two follow-up queries then fill in the total favorite
 * count and, only for a known viewer, whether that viewer favorited it. Any exception is logged
 * with the museum id and rethrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Application.Queries.Museums;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;


namespace NorraTia.Application.Queries.Museums;

public class GetMuseumByIdQueryHandler : IQueryHandler<GetMuseumByIdQuery, MuseumDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetMuseumByIdQueryHandler> _logger;

    public GetMuseumByIdQueryHandler(
        IApplicationDbContext context,
        ILogger<GetMuseumByIdQueryHandler> logger)
    {
        // Null dependencies fail at construction, so HandleAsync can use both fields without
        // checks.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// A museum that does not exist and one the viewer may not see both give null, so callers
    /// cannot tell the two apart.
    /// </summary>
    public async Task<MuseumDto?> HandleAsync(
        GetMuseumByIdQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Museums are Organization rows with Type == Museum. A museum is
            // visible when it allows public view or the viewer is a member.

            // Query runs without change tracking — this is a read-only path.
            var museum = await _context.Organizations
                .AsNoTracking()
                .Where(o => o.Id == query.MuseumId
                    && o.Type == OrganizationType.Museum
                    && o.DeletedAt == null
                    && (o.AllowPublicView
                        || (query.UserId.HasValue && _context.OrganizationMemberships.Any(m =>
                               m.OrganizationId == o.Id
                            && m.UserId == query.UserId.Value
                            && m.DeletedAt == null))))
                .Select(o => new MuseumDto
                {
                    // Id is the Organization's id.
                    Id = o.Id,
                    Name = o.Name,
                    City = o.City,
                    Country = o.Country,
                    Description = o.Description,
                    AddressLine1 = o.AddressLine1,
                    AddressLine2 = o.AddressLine2,
                    State = o.State,
                    PostalCode = o.PostalCode,
                    Website = o.Website,
                    CollectionSize = o.CollectionSizeRollingStock,
                    RosterPublic = o.RosterPublic,
                    RosterUrl = o.RosterUrl,
                    CountSourceUrl = o.CountSourceUrl,
                    MuseumNotes = o.MuseumNotes,
                    Latitude = o.Latitude,
                    Longitude = o.Longitude,
                    LastVerifiedAt = o.LastVerifiedAt,
                    CreatedAt = o.CreatedAt,
                    IsFavorited = false,
                    FavoriteCount = 0
                })
                .FirstOrDefaultAsync(cancellationToken);

            // The favorite queries run only after the visibility filter passed, so a hidden or
            // missing museum costs one round trip and never exposes its favorite count.
            if (museum != null)
            {
                // This counts favorites from every user, not just the viewer; for example, three
                // users who favorited the museum give FavoriteCount 3.
                museum.FavoriteCount = await _context.UserMuseumFavorites
                    .CountAsync(f => f.MuseumId == query.MuseumId, cancellationToken);

                // Anonymous viewers keep the IsFavorited value of false set in the projection.
                if (query.UserId.HasValue)
                {
                    museum.IsFavorited = await _context.UserMuseumFavorites
                        .AnyAsync(f => f.MuseumId == query.MuseumId && f.UserId == query.UserId.Value, cancellationToken);
                }
            }

            return museum;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching museum {MuseumId}", query.MuseumId);
            // A bare throw rethrows the same exception with its original stack trace, so callers
            // still see the real failure after it is logged.
            throw;
        }
    }
}
