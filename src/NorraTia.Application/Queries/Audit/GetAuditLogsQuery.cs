/*
 * Builds one page of the current tenant's audit trail from two sources: login audits and security
 * events. Both are limited to users with a non-deleted membership in that tenant, and both get the
 * same date and user filters. Each source returns its newest PageNumber * PageSize rows, mapped
 * into a common AuditLogDto shape. The rows are merged, sorted again by timestamp in memory, and
 * sliced to the requested page. TotalCount adds up the full filtered counts of whichever sources
 * were queried, and SecurityEventsOnly leaves login audits out of both the rows and the count.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Audit;

/// <summary>
/// Filters for the tenant's audit log: an optional user, date range and page.
/// </summary>
public class GetAuditLogsQuery : IQuery<AuditLogsDto>
{
    /// <summary>
    /// Kept as text; the handler applies it only when it parses as a Guid, so a value that does not
    /// parse returns every member's rows rather than failing.
    /// </summary>
    public string? UserId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    /// <summary>
    /// When true, login audits are neither listed nor counted; security events are always included.
    /// </summary>
    public bool SecurityEventsOnly { get; set; }
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class GetAuditLogsQueryHandler : IQueryHandler<GetAuditLogsQuery, AuditLogsDto>
{
    private readonly IApplicationDbContext _context;

    public GetAuditLogsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<AuditLogsDto> HandleAsync(GetAuditLogsQuery query, CancellationToken cancellationToken)
    {
        // Without a tenant the handler throws before touching the database, since every filter
        // below depends on the organization's member list.
        var organizationId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context");

        // Get all user IDs for the current organization
        var organizationUserIds = await _context.OrganizationMemberships
            .Where(om => om.OrganizationId == organizationId && om.DeletedAt == null)
            .Select(om => om.UserId)
            .ToListAsync(cancellationToken);

        // Collects rows from both sources so they can be ordered together, because neither
        // database query can interleave them.
        var auditLogs = new List<AuditLogDto>();

        // Query LoginAudits for user activities in the organization
        var loginAuditsQuery = _context.LoginAudits
            .Where(la => organizationUserIds.Contains(la.UserId));

        // Both date bounds are inclusive and compare against CreatedAt as stored.
        if (query.StartDate.HasValue)
            loginAuditsQuery = loginAuditsQuery.Where(la => la.CreatedAt >= query.StartDate.Value);
        if (query.EndDate.HasValue)
            loginAuditsQuery = loginAuditsQuery.Where(la => la.CreatedAt <= query.EndDate.Value);

        // Narrows an already member-scoped query, so a valid Guid for someone outside the
        // organization yields no login rows.
        if (!string.IsNullOrEmpty(query.UserId) && Guid.TryParse(query.UserId, out var userGuid))
        {
            loginAuditsQuery = loginAuditsQuery.Where(la => la.UserId == userGuid);
        }

        // Sums the unpaged match counts of each queried source.
        var totalCount = 0;
        if (!query.SecurityEventsOnly)
        {
            // Ordering happens before Take, so the database returns the newest PageNumber * PageSize
            // login records.
            var loginAudits = await loginAuditsQuery
                .OrderByDescending(la => la.CreatedAt)
                .Take(query.PageNumber * query.PageSize)
                .Select(la => new AuditLogDto
                {
                    Id = la.Id,
                    Action = la.Success ? "Login" : "LoginFailed",
                    EntityType = "Authentication",
                    EntityId = la.UserId.ToString(),
                    UserId = la.UserId.ToString(),
                    UserEmail = la.Email,
                    UserName = null,
                    IpAddress = la.IpAddress,
                    UserAgent = la.UserAgent,
                    OldValues = new Dictionary<string, object>(),
                    NewValues = new Dictionary<string, object>
                    {
                        { "Success", la.Success },
                        { "Email", la.Email ?? "" }
                    },
                    CreatedAt = la.CreatedAt,
                    Timestamp = la.CreatedAt
                })
                .ToListAsync(cancellationToken);

            auditLogs.AddRange(loginAudits);
            // Counts the filtered query without Take, so this is the total number of matching
            // logins, not the number fetched.
            totalCount += await loginAuditsQuery.CountAsync(cancellationToken);
        }

        // Query SecurityEvents related to the organization users
        {
            // Runs regardless of SecurityEventsOnly, using the same member, date and user filters
            // as the login audits.
            var securityEventsQuery = _context.SecurityEvents
                .Where(se => organizationUserIds.Contains(se.UserId));

            if (query.StartDate.HasValue)
                securityEventsQuery = securityEventsQuery.Where(se => se.CreatedAt >= query.StartDate.Value);
            if (query.EndDate.HasValue)
                securityEventsQuery = securityEventsQuery.Where(se => se.CreatedAt <= query.EndDate.Value);

            if (!string.IsNullOrEmpty(query.UserId) && Guid.TryParse(query.UserId, out var secUserGuid))
            {
                securityEventsQuery = securityEventsQuery.Where(se => se.UserId == secUserGuid);
            }

            // Enough security events are taken to fill every page up to the requested one.
            var securityEvents = await securityEventsQuery
                .OrderByDescending(se => se.CreatedAt)
                .Take(query.PageNumber * query.PageSize)
                .Select(se => new AuditLogDto
                {
                    Id = se.Id,
                    Action = se.EventType,
                    EntityType = "Security",
                    EntityId = se.UserId.ToString(),
                    UserId = se.UserId.ToString(),
                    UserEmail = null,
                    UserName = null,
                    IpAddress = se.IpAddress,
                    UserAgent = null,
                    OldValues = new Dictionary<string, object>(),
                    NewValues = new Dictionary<string, object>
                    {
                        { "EventType", se.EventType },
                        { "Description", se.Description ?? "" },
                        { "Severity", se.Severity }
                    },
                    CreatedAt = se.CreatedAt,
                    Timestamp = se.CreatedAt
                })
                .ToListAsync(cancellationToken);

            auditLogs.AddRange(securityEvents);
            // Added to the login count so TotalCount spans the merged list the pages are cut from.
            totalCount += await securityEventsQuery.CountAsync(cancellationToken);
        }

        // Apply pagination to combined results
        var sortedLogs = auditLogs.OrderByDescending(al => al.Timestamp).ToList();
        // Example: page 3 with size 50 fetches up to 150 rows per source and up to 300 merged. It
        // skips 100 and keeps rows 101–150, which are always among the top 150 of either source.
        var paginatedLogs = sortedLogs
            .Skip((query.PageNumber - 1) * query.PageSize)
            .Take(query.PageSize)
            .ToList();

        return new AuditLogsDto
        {
            OrganizationId = organizationId,
            AuditLogs = paginatedLogs,
            TotalCount = totalCount,
            PageNumber = query.PageNumber,
            PageSize = query.PageSize
        };
    }
}

/// <summary>
/// One page of merged audit rows. TotalCount lets callers work out how many pages exist.
/// </summary>
public class AuditLogsDto
{
    public Guid OrganizationId { get; set; }
    public List<AuditLogDto> AuditLogs { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
}

/// <summary>
/// Common row shape for both sources. Logins report "Login" or "LoginFailed" under EntityType
/// "Authentication". Security events report their EventType under "Security".
/// </summary>
public class AuditLogDto
{
    public Guid Id { get; set; }
    public string Action { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? UserEmail { get; set; }
    public string? UserName { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    /// <summary>
    /// This handler always leaves OldValues empty. The NewValues keys depend on the source: Success
    /// and Email for logins; EventType, Description and Severity for security events.
    /// </summary>
    public Dictionary<string, object> OldValues { get; set; } = new();
    public Dictionary<string, object> NewValues { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Set to the same value as CreatedAt; the in-memory merge sorts on this field.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
