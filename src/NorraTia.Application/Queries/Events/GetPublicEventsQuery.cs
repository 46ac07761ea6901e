/*
 * Lists public events with no DeletedAt value, optionally limited to those starting at or after a
 * given instant, ordered by StartDate ascending. They come back as EventDto items inside a Result,
 * and errors become a failure result carrying the exception message.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Events;

public class GetPublicEventsQuery : IQuery<Result<List<EventDto>>>
{
    /// <summary>
    /// When null, every public event qualifies; when set, the comparison is inclusive, so an event
    /// starting exactly at this value is kept.
    /// </summary>
    public DateTime? StartDate { get; set; }
}

public class GetPublicEventsQueryHandler : IQueryHandler<GetPublicEventsQuery, Result<List<EventDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetPublicEventsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<List<EventDto>>> HandleAsync(
        GetPublicEventsQuery query, 
        CancellationToken cancellationToken)
    {
        try
        {
            var eventsQuery = _context.Events
                .Where(e => e.IsPublic && e.DeletedAt == null);

            // The extra Where only narrows the still-unexecuted query, so nothing is read from the
            // database until ToListAsync runs.
            if (query.StartDate.HasValue)
            {
                eventsQuery = eventsQuery.Where(e => e.StartDate >= query.StartDate.Value);
            }

            var events = await eventsQuery
                .OrderBy(e => e.StartDate)
                .Select(e => new EventDto
                {
                    Id = e.Id,
                    Title = e.Title,
                    Description = e.Description,
                    StartDate = e.StartDate,
                    EndDate = e.EndDate,
                    Location = e.Location,
                    IsPublic = e.IsPublic,
                    CreatedAt = e.CreatedAt
                })
                .ToListAsync(cancellationToken);

            return Result<List<EventDto>>.Success(events);
        }
        catch (Exception ex)
        {
            return Result<List<EventDto>>.Failure($"Failed to retrieve public events: {ex.Message}");
        }
    }
}
