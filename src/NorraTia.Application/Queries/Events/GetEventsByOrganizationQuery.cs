/*
 * Returns the events of one organization that have no DeletedAt value, earliest StartDate first,
 * as EventDto items wrapped in a Result. The handler reads through the injected context and turns
 * any exception into a failure result instead of throwing.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Events;

/// <summary>
/// OrganizationId is matched exactly; an organization with no matching events yields a successful
/// empty list, not a failure.
/// </summary>
public class GetEventsByOrganizationQuery : IQuery<Result<List<EventDto>>>
{
    public Guid OrganizationId { get; set; }
}

public class EventDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? Location { get; set; }
    public bool IsPublic { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class GetEventsByOrganizationQueryHandler : IQueryHandler<GetEventsByOrganizationQuery, Result<List<EventDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetEventsByOrganizationQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<List<EventDto>>> HandleAsync(
        GetEventsByOrganizationQuery query, 
        CancellationToken cancellationToken)
    {
        try
        {
            // The Select is part of the translated query, so only the eight listed columns are
            // read for each row.
            var events = await _context.Events
                .Where(e => e.OrganizationId == query.OrganizationId && e.DeletedAt == null)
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
            // Any exception ends here, including cancellation through the token, and its message
            // is appended to the failure text.
            return Result<List<EventDto>>.Failure($"Failed to retrieve events: {ex.Message}");
        }
    }
}
