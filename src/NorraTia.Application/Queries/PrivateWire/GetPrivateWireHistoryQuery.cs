using NorraTia.Application.Common;
using NorraTia.Application.DTOs.PrivateWire;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.PrivateWire;

/// <summary>
/// Query to get private conversation history between two users.
/// Supports pagination for infinite scroll loading.
/// </summary>
public class GetPrivateWireHistoryQuery : IQuery<List<PrivateWireDto>>
{
    /// <summary>
    /// The user requesting the history (for determining IsOwnWire)
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// The other participant in the conversation
    /// </summary>
    public Guid OtherUserId { get; set; }

    /// <summary>
    /// Number of messages to return (default 50)
    /// </summary>
    public int PageSize { get; set; } = 50;

    /// <summary>
    /// Cursor for pagination - load wires before this wire ID
    /// </summary>
    public Guid? BeforeWireId { get; set; }
}

public class GetPrivateWireHistoryQueryHandler : IQueryHandler<GetPrivateWireHistoryQuery, List<PrivateWireDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetPrivateWireHistoryQueryHandler> _logger;

    public GetPrivateWireHistoryQueryHandler(
        IApplicationDbContext context,
        ILogger<GetPrivateWireHistoryQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Returns one page of the conversation, newest first. Deleted messages are left out, and both
    /// send directions are included.
    /// </summary>
    public async Task<List<PrivateWireDto>> HandleAsync(
        GetPrivateWireHistoryQuery query,
        CancellationToken cancellationToken = default)
    {
        // Build base query for the conversation between these two users
        var wiresQuery = _context.PrivateWires
            .Where(m => m.DeletedAt == null &&
                       ((m.FromUserId == query.UserId && m.ToUserId == query.OtherUserId) ||
                        (m.FromUserId == query.OtherUserId && m.ToUserId == query.UserId)))
            .OrderByDescending(m => m.CreatedAt)
            .AsQueryable();

        // Apply cursor-based pagination if specified
        if (query.BeforeWireId.HasValue)
        {
            // The cursor message is looked up by ID alone, and the deleted filter is not applied.
            // An unknown ID skips the cursor, so the newest page comes back.
            var beforeWire = await _context.PrivateWires
                .FirstOrDefaultAsync(m => m.Id == query.BeforeWireId.Value, cancellationToken);

            if (beforeWire is not null)
            {
                // Uses a strict less-than on the timestamp, so messages sharing the cursor's
                // CreatedAt are skipped rather than repeated.
                wiresQuery = wiresQuery.Where(m => m.CreatedAt < beforeWire.CreatedAt);
            }
        }

        // Project to DTOs
        return await wiresQuery
            .Take(query.PageSize)
            .Select(m => new PrivateWireDto
            {
                Id = m.Id,
                FromUserId = m.FromUserId,
                ToUserId = m.ToUserId,
                Content = m.Content,
                SentAt = m.CreatedAt,
                IsRead = m.IsRead,
                ReadAt = m.ReadAt,
                IsEdited = m.IsEdited,
                EditedAt = m.EditedAt,
                IsOwnWire = m.FromUserId == query.UserId
            })
            .ToListAsync(cancellationToken);
    }
}
