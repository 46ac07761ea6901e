/*
 * Finds one railroad historical event by its public identifier and returns it as a DTO. It returns
 * null when the identifier is blank or no event matches. Only rows that are not soft-deleted and
 * are active qualify. Stored fields and the entity's computed anniversary values are then copied
 * into the DTO.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailroadHistory;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailroadHistory;

/// <summary>
/// Query to get a single historical event by its public ID
/// </summary>
public class GetHistoricalEventByPublicIdQuery : IQuery<RailroadHistoricalEventDto?>
{
    /// <summary>
    /// The empty default means an unset query returns null without a database call.
    /// </summary>
    public string PublicId { get; set; } = string.Empty;
}

/// <summary>
/// Handler for getting a historical event by public ID
/// </summary>
public class GetHistoricalEventByPublicIdQueryHandler : IQueryHandler<GetHistoricalEventByPublicIdQuery, RailroadHistoricalEventDto?>
{
    private readonly IApplicationDbContext _context;

    public GetHistoricalEventByPublicIdQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<RailroadHistoricalEventDto?> HandleAsync(
        GetHistoricalEventByPublicIdQuery query,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only identifiers get the same null result as an unknown one, so callers see a
        // single not-found outcome.
        if (string.IsNullOrWhiteSpace(query.PublicId))
        {
            return null;
        }

        // Global query filters are not bypassed here. Deleted and inactive events are also
        // excluded explicitly, so an inactive event reads as not found. If rows share a PublicId,
        // the unordered FirstOrDefault picks any one of them.
        var historicalEvent = await _context.RailroadHistoricalEvents
            .Where(e => e.PublicId == query.PublicId && e.DeletedAt == null && e.IsActive)
            .FirstOrDefaultAsync(cancellationToken);

        if (historicalEvent == null)
        {
            return null;
        }

        // Anniversary values are computed by entity methods at mapping time. This mapping also
        // carries PublicId, source attribution and content-rating fields.
        return new RailroadHistoricalEventDto
        {
            Id = historicalEvent.Id,
            PublicId = historicalEvent.PublicId,
            MonthDay = historicalEvent.MonthDay,
            EventYear = historicalEvent.EventYear,
            Title = historicalEvent.Title,
            ShortDescription = historicalEvent.ShortDescription,
            DetailedDescription = historicalEvent.DetailedDescription,
            EventType = historicalEvent.EventType,
            RailroadName = historicalEvent.RailroadName,
            Location = historicalEvent.Location,
            Country = historicalEvent.Country,
            Keywords = historicalEvent.Keywords,
            SourceUrls = historicalEvent.SourceUrls,
            SourceUrl = historicalEvent.SourceUrl,
            SourceAttribution = historicalEvent.SourceAttribution,
            ImageUrl = historicalEvent.ImageUrl,
            IsActive = historicalEvent.IsActive,
            Priority = historicalEvent.Priority,
            LastUsedAt = historicalEvent.LastUsedAt,
            UseCount = historicalEvent.UseCount,
            AnniversaryYears = historicalEvent.GetAnniversaryYears(),
            IsMilestoneAnniversary = historicalEvent.IsMilestoneAnniversary(),
            AnniversaryDisplayText = historicalEvent.GetAnniversaryDisplayText(),
            CreatedAt = historicalEvent.CreatedAt,
            UpdatedAt = historicalEvent.UpdatedAt,
            // Content rating and sensitivity fields
            ContentRating = historicalEvent.ContentRating,
            ContentWarnings = historicalEvent.ContentWarnings,
            FatalityCount = historicalEvent.FatalityCount,
            InjuryCount = historicalEvent.InjuryCount
        };
    }
}
