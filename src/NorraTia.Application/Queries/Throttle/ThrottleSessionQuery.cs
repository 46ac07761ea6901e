/*
 * Looks up the one live throttle session for a rolling stock unit within an organization and
 * copies its fields into a DTO unchanged. It returns null when no non-deleted session matches.
 * Unlike the locomotive throttle state query, it applies no defaults and leaves the function
 * states as the raw JSON string.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Throttle;

/// <summary>
/// Query to get the throttle session for a specific rolling stock unit.
/// </summary>
public class GetThrottleSessionByRollingStockQuery : IQuery<ThrottleSessionDto?>
{
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; set; }
}

/// <summary>
/// DTO for throttle session with all control information.
/// </summary>
public class ThrottleSessionDto
{
    public Guid Id { get; set; }
    public Guid RollingStockId { get; set; }
    /// <summary>
    /// The speed and direction stay nullable here, because no fallback is applied when the session
    /// has not set them.
    /// </summary>
    public int? CurrentSpeed { get; set; }
    public string? CurrentDirection { get; set; }
    /// <summary>
    /// Raw JSON exactly as stored; callers must parse it themselves.
    /// </summary>
    public string? CurrentFunctionStates { get; set; }
    public DateTime? ThrottleAcquiredAt { get; set; }
    public string? ThrottleAcquiredBy { get; set; }
    public DateTime? LastThrottleCommandAt { get; set; }
    /// <summary>
    /// Derived rather than stored, so an empty ThrottleAcquiredBy string counts as not acquired,
    /// the same as null.
    /// </summary>
    public bool IsThrottleAcquired => !string.IsNullOrEmpty(ThrottleAcquiredBy);
}

public class GetThrottleSessionByRollingStockQueryHandler : IQueryHandler<GetThrottleSessionByRollingStockQuery, ThrottleSessionDto?>
{
    private readonly IApplicationDbContext _context;

    public GetThrottleSessionByRollingStockQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<ThrottleSessionDto?> HandleAsync(
        GetThrottleSessionByRollingStockQuery query,
        CancellationToken cancellationToken = default)
    {
        // Filters on both ids and on DeletedAt, so sessions from another organization and
        // soft-deleted sessions are never returned.
        var session = await _context.ThrottleSessions
            .AsNoTracking()
            .Where(s => s.RollingStockId == query.RollingStockId
                && s.OrganizationId == query.OrganizationId
                && s.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // No live session simply means the unit has never been driven or its session was removed.
        // This is reported as null, not as an error.
        if (session == null)
        {
            return null;
        }

        return new ThrottleSessionDto
        {
            Id = session.Id,
            RollingStockId = session.RollingStockId,
            CurrentSpeed = session.CurrentSpeed,
            CurrentDirection = session.CurrentDirection,
            CurrentFunctionStates = session.CurrentFunctionStates,
            ThrottleAcquiredAt = session.ThrottleAcquiredAt,
            ThrottleAcquiredBy = session.ThrottleAcquiredBy,
            LastThrottleCommandAt = session.LastThrottleCommandAt
        };
    }
}
