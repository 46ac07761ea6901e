/*
 * Fetches one operating session of the current tenant with its participants, projected into a
 * detail DTO. Rows are matched on id, the tenant's organization and a null DeletedAt, so
 * soft-deleted sessions and sessions of other organizations read as not found. The participant
 * list is built inside the same database query. A missing tenant, no match and any exception each
 * return Success false with a message; exceptions are logged with the session id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Simulation;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Simulation;

/// <summary>
/// Query to get detailed information about a specific operating session.
/// </summary>
public class GetSessionDetailQuery : IQuery<GetSessionDetailResult>
{
    /// <summary>
    /// Session ID.
    /// </summary>
    public Guid SessionId { get; set; }
}

/// <summary>
/// Result of the get session detail query.
/// </summary>
public class GetSessionDetailResult
{
    /// <summary>
    /// Session is filled only when Success is true.
    /// </summary>
    public bool Success { get; set; }
    public OperatingSessionDetailDto? Session { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for getting session details.
/// </summary>
public class GetSessionDetailQueryHandler : IQueryHandler<GetSessionDetailQuery, GetSessionDetailResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetSessionDetailQueryHandler> _logger;

    public GetSessionDetailQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetSessionDetailQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetSessionDetailResult> HandleAsync(GetSessionDetailQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // A null tenant stops the lookup before any database access.
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new GetSessionDetailResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The session and its participants come back in a single projected query, with no
            // tracked entities. Unlike the active-count in the session list, the participant list
            // has no IsActive filter, so participants who have left are included with LeftAtUtc
            // set.
            var session = await _context.OperatingSessions
                .Where(s => s.Id == query.SessionId && s.OrganizationId == tenantId.Value && s.DeletedAt == null)
                .Select(s => new OperatingSessionDetailDto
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
                    StartedAtUtc = s.StartedAtUtc,
                    PausedAtUtc = s.PausedAtUtc,
                    CompletedAtUtc = s.CompletedAtUtc,
                    CurrentEpisodeId = s.CurrentEpisodeId,
                    CurrentShift = s.CurrentShift,
                    GameClockTime = s.GameClockTime,
                    TotalGameMinutesElapsed = s.TotalGameMinutesElapsed,
                    Settings = s.Settings,
                    Participants = s.Participants.Select(p => new SessionParticipantDto
                    {
                        Id = p.Id,
                        UserId = p.UserId,
                        Role = p.Role,
                        JoinedAtUtc = p.JoinedAtUtc,
                        LeftAtUtc = p.LeftAtUtc,
                        IsActive = p.IsActive,
                        Score = p.Score,
                        ActionsCompleted = p.ActionsCompleted
                    }).ToList(),
                    CreatedAt = s.CreatedAt,
                    UpdatedAt = s.UpdatedAt
                })
                .FirstOrDefaultAsync(cancellationToken);

            // No match covers a wrong id, a soft-deleted session and another organization's
            // session alike.
            if (session == null)
            {
                return new GetSessionDetailResult
                {
                    Success = false,
                    ErrorMessage = "Session not found"
                };
            }

            return new GetSessionDetailResult
            {
                Success = true,
                Session = session
            };
        }
        catch (Exception ex)
        {
            // The session id is logged as a structured property, and the caller gets only the
            // generic message below.
            _logger.LogError(ex, "Error getting session detail for {SessionId}", query.SessionId);
            return new GetSessionDetailResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving session details"
            };
        }
    }
}
