/*
 * Loads one user's preference as a read-only DTO. It logs the lookup first and skips rows marked
 * as soft-deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.UserPreferences;

public class GetUserPreferenceQueryHandler : IQueryHandler<GetUserPreferenceQuery, UserPreferenceDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetUserPreferenceQueryHandler> _logger;

    public GetUserPreferenceQueryHandler(
        IApplicationDbContext context,
        ILogger<GetUserPreferenceQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<UserPreferenceDto?> HandleAsync(GetUserPreferenceQuery query, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Fetching user preference for user {UserId}", query.UserId);

        // AsNoTracking keeps the context from tracking the loaded entity, and the projection reads
        // only three columns. FirstOrDefaultAsync yields null when the user has no undeleted
        // preference, so callers must handle that case.
        return await _context.UserPreferences
            .AsNoTracking()
            .Where(p => p.UserId == query.UserId && p.DeletedAt == null)
            .Select(p => new UserPreferenceDto
            {
                Id = p.Id,
                UserId = p.UserId,
                SelectedOrganizationId = p.SelectedOrganizationId
            })
            .FirstOrDefaultAsync(cancellationToken);
    }
}
