/*
 * Lists the current tenant's operating sessions, newest first, as DTOs. The handler takes the
 * tenant id from the tenant service and stops early without one. It drops soft-deleted rows and,
 * unless IncludeInactive is set, keeps only Created, Active and Paused sessions. Any exception is
 * logged and turned into a failed result with a fixed message, so callers read Success instead of
 * catching.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Simulation;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Simulation;

/// <summary>
/// Query to get active operating sessions for the current organization.
/// </summary>
public class GetActiveSessionsQuery : IQuery<GetActiveSessionsResult>
{
    /// <summary>
    /// Whether to include inactive (completed/abandoned) sessions.
    /// </summary>
    public bool IncludeInactive { get; set; }
}

/// <summary>
/// Result of the get active sessions query.
/// </summary>
public class GetActiveSessionsResult
{
    /// <summary>
    /// On failure Sessions keeps its empty default and ErrorMessage holds the reason.
    /// </summary>
    public bool Success { get; set; }
    public List<OperatingSessionDto> Sessions { get; set; } = [];
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for getting active operating sessions.
/// </summary>
public class GetActiveSessionsQueryHandler : IQueryHandler<GetActiveSessionsQuery, GetActiveSessionsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetActiveSessionsQueryHandler> _logger;

    public GetActiveSessionsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetActiveSessionsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetActiveSessionsResult> HandleAsync(GetActiveSessionsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // A null tenant means there is no organization context; no query runs in that case.
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new GetActiveSessionsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Tenant scoping and the soft-delete check apply on both paths, whatever
            // IncludeInactive says.
            var sessionsQuery = _context.OperatingSessions
                .Where(s => s.OrganizationId == tenantId.Value && s.DeletedAt == null);

            if (!query.IncludeInactive)
            {
                // Only these three statuses pass; every other status value is excluded from the
                // default listing.
                sessionsQuery = sessionsQuery.Where(s =>
                    s.Status == OperatingSessionStatus.Active ||
                    s.Status == OperatingSessionStatus.Paused ||
                    s.Status == OperatingSessionStatus.Created);
            }

            // The ordering is applied before the projection, and the whole shape runs in the
            // database. ActiveParticipantCount is a count over participants with IsActive set, so
            // participant rows are never loaded.
            var sessions = await sessionsQuery
                .OrderByDescending(s => s.CreatedAt)
                .Select(s => new OperatingSessionDto
                {
                    Id = s.Id,
                    PublicId = s.PublicId,
                    OrganizationId = s.OrganizationId,
                    LayoutId = s.LayoutId,
                    Name = s.Name,
                    Status = s.Status,
                    SessionType = s.SessionType,
                    HostUserId = s.HostUserId,
                    MaxParticipants = s.MaxParticipants,
                    ActiveParticipantCount = s.Participants.Count(p => p.IsActive),
                    CurrentShift = s.CurrentShift,
                    Settings = s.Settings,
                    GameClockTime = s.GameClockTime,
                    StartedAtUtc = s.StartedAtUtc,
                    CreatedAt = s.CreatedAt
                })
                .ToListAsync(cancellationToken);

            return new GetActiveSessionsResult
            {
                Success = true,
                Sessions = sessions
            };
        }
        catch (Exception ex)
        {
            // The exception is logged in full, while the caller only receives the generic message
            // below.
            _logger.LogError(ex, "Error querying active sessions");
            return new GetActiveSessionsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving sessions"
            };
        }
    }
}
