/*
 * Returns a user's newest public, non-deleted wires, up to the query's Take count, each turned
 * into a UserWireDto. The handler makes one database query through the injected context and always
 * returns success, so an empty list means no wire matched.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Users;

/// <summary>
/// Handler for <see cref="GetUserRecentWiresQuery"/>.
/// </summary>
public class GetUserRecentWiresQueryHandler : IQueryHandler<GetUserRecentWiresQuery, GetUserRecentWiresResult>
{
    private readonly IApplicationDbContext _context;

    /// <summary>
    /// Creates a new handler with the given database context.
    /// </summary>
    public GetUserRecentWiresQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <inheritdoc/>
    public async Task<GetUserRecentWiresResult> HandleAsync(GetUserRecentWiresQuery query, CancellationToken cancellationToken)
    {
        // Wires with DeletedAt set or a non-public privacy level are left out. Sorting comes
        // before Take so the newest are kept: Take 5 over 12 matches returns the five latest.
        // CommentCount is filled from PlatformTalkCount.
        var wires = await _context.Wires
            .Where(w => w.UserId == query.UserId && w.DeletedAt == null && w.PrivacyLevel == PrivacyLevel.Public)
            .OrderByDescending(w => w.CreatedAt)
            .Take(query.Take)
            .Select(w => new UserWireDto
            {
                Id = w.Id,
                Content = w.Content,
                CreatedAt = w.CreatedAt,
                SignalCount = w.SignalCount,
                CommentCount = w.PlatformTalkCount
            })
            .ToListAsync(cancellationToken);

        return new GetUserRecentWiresResult
        {
            IsSuccess = true,
            Wires = wires
        };
    }
}
