/*
 * Searches the exhibits of the current tenant by narrowing one composed query with each criterion
 * the caller supplied, and returns the matches newest first as ExhibitDto items. Every filter is
 * joined with AND, and nothing runs against the database until ToListAsync. A missing tenant, a
 * query failure or a cancellation is caught, logged with the query object and reported through a
 * generic failure result, so exception details reach only the log.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Exhibits;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Exhibits;

/// <summary>
/// Handles searching exhibits with criteria
/// </summary>
public class SearchExhibitsQueryHandler : IQueryHandler<SearchExhibitsQuery, Result<List<ExhibitDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<SearchExhibitsQueryHandler> _logger;

    public SearchExhibitsQueryHandler(
        IApplicationDbContext context,
        ILogger<SearchExhibitsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<List<ExhibitDto>>> HandleAsync(SearchExhibitsQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // With no current tenant this throws, and the catch below turns that into the same
            // generic failure as any other error.
            var organizationId = _context.CurrentTenantId
                ?? throw new InvalidOperationException("No organization context available");

            var queryable = _context.Exhibits
                .Where(e => e.OrganizationId == organizationId);

            // Apply museum filter
            if (query.MuseumId.HasValue)
            {
                queryable = queryable.Where(e => e.MuseumId == query.MuseumId.Value);
            }

            // Apply status filter
            if (query.Status.HasValue)
            {
                queryable = queryable.Where(e => e.Status == query.Status.Value);
            }

            // Apply full-text search on Name, Description, and PublicNotes
            if (!string.IsNullOrWhiteSpace(query.SearchTerm))
            {
                // Lowercasing both the term and the columns makes the match case-insensitive: a
                // term of "Bronze" becomes "bronze" and matches a Name of "Bronze Age Tools". The
                // term is not trimmed, so surrounding spaces are part of the text to find.
                var searchTerm = query.SearchTerm.ToLower();
                queryable = queryable.Where(e =>
                    e.Name.ToLower().Contains(searchTerm) ||
                    e.Description.ToLower().Contains(searchTerm) ||
                    (e.PublicNotes != null && e.PublicNotes.ToLower().Contains(searchTerm)));
            }

            // Apply start date range filter
            if (query.StartDateFrom.HasValue)
            {
                // Both bounds are inclusive; if StartDateFrom is later than StartDateTo, no
                // exhibit can pass both filters and the list comes back empty.
                queryable = queryable.Where(e => e.StartDate >= query.StartDateFrom.Value);
            }

            if (query.StartDateTo.HasValue)
            {
                queryable = queryable.Where(e => e.StartDate <= query.StartDateTo.Value);
            }

            // Exclude soft-deleted exhibits
            if (!query.IncludeDeleted)
            {
                // Unlike the other filters, this one applies by default, since IncludeDeleted is
                // false unless the caller sets it.
                queryable = queryable.Where(e => e.DeletedAt == null);
            }

            // Execute the query
            var exhibits = await queryable
                .OrderByDescending(e => e.CreatedAt)
                .Select(e => new ExhibitDto
                {
                    Id = e.Id,
                    OrganizationId = e.OrganizationId,
                    MuseumId = e.MuseumId,
                    Name = e.Name,
                    Description = e.Description,
                    Status = e.Status,
                    StartDate = e.StartDate,
                    EndDate = e.EndDate,
                    ItemIds = e.ItemIds,
                    CuratorNotes = e.CuratorNotes,
                    PublicNotes = e.PublicNotes,
                    ThumbnailPhotoId = e.ThumbnailPhotoId,
                    CreatedAt = e.CreatedAt,
                    UpdatedAt = e.UpdatedAt,
                    DeletedAt = e.DeletedAt
                })
                .ToListAsync(cancellationToken);

            return Result<List<ExhibitDto>>.Success(exhibits);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching exhibits with criteria: {@Query}", query);
            return Result<List<ExhibitDto>>.Failure("An error occurred while searching exhibits");
        }
    }
}
