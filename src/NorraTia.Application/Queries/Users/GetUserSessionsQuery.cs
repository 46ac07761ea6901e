using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Users;

/// <summary>
/// Query to get all active sessions for the current user.
/// </summary>
public class GetUserSessionsQuery : IQuery<Result<List<UserSessionDto>>>
{
    /// <summary>
    /// The ID of the user whose sessions to retrieve.
    /// If null, retrieves current user's sessions.
    /// </summary>
    public Guid? UserId { get; set; }
}

/// <summary>
/// Handler that retrieves all active sessions for a user.
/// </summary>
public class GetUserSessionsQueryHandler : IQueryHandler<GetUserSessionsQuery, Result<List<UserSessionDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IGeoIPService _geoIPService;
    private readonly ILogger<GetUserSessionsQueryHandler> _logger;

    public GetUserSessionsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IGeoIPService geoIPService,
        ILogger<GetUserSessionsQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _geoIPService = geoIPService;
        _logger = logger;
    }

    public async Task<Result<List<UserSessionDto>>> HandleAsync(
        GetUserSessionsQuery request,
        CancellationToken cancellationToken)
    {
        try
        {
            // Use provided UserId or get from current context
            var userId = request.UserId ?? _currentUserService.UserId;
            // An explicit empty UserId is rejected the same way as an empty current-user id, so no
            // query runs for Guid.Empty.
            if (userId == Guid.Empty)
            {
                return Result<List<UserSessionDto>>.Failure("User not authenticated");
            }

            _logger.LogInformation(
                "Retrieving active sessions for user {UserId}",
                userId);

            // Query active sessions ordered by last activity
            var sessions = await _context.UserSessions
                .Where(s => s.UserId == userId && s.IsActive)
                .OrderByDescending(s => s.LastActivityAt)
                .ToListAsync(cancellationToken);

            // Enrich sessions with geolocation data
            var sessionDtos = new List<UserSessionDto>();
            // Lookups are awaited one at a time, so the DTO list keeps the most-recent-first order
            // from the query.
            foreach (var s in sessions)
            {
                // With the service unavailable or no IP, Location stays null and
                // GetLocationDisplay falls back to the IP or "Unknown location".
                var locationInfo = _geoIPService.IsAvailable && !string.IsNullOrEmpty(s.IpAddress)
                    ? await _geoIPService.LookupAsync(s.IpAddress)
                    : null;

                // A session with no ExpiresAt gets an expiry 30 days after this call, so that
                // value moves forward on every read. A null IP becomes "", which
                // GetLocationDisplay treats as unknown.
                sessionDtos.Add(new UserSessionDto
                {
                    Id = s.Id,
                    DeviceInfo = s.DeviceInfo ?? "Unknown Device",
                    IpAddress = s.IpAddress ?? "",
                    CreatedAt = s.CreatedAt,
                    LastActivityAt = s.LastActivityAt,
                    ExpiresAt = s.ExpiresAt ?? DateTime.UtcNow.AddDays(30),
                    IsActive = s.IsActive,
                    Location = locationInfo?.ToDisplayString()
                });
            }

            _logger.LogInformation(
                "Found {Count} active sessions for user {UserId}",
                sessionDtos.Count,
                userId);

            return Result<List<UserSessionDto>>.Success(sessionDtos);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is caught here and returned as a failed
            // Result instead of being rethrown.
            _logger.LogError(ex,
                "Error retrieving user sessions for user {UserId}",
                request.UserId);

            return Result<List<UserSessionDto>>.Failure("Failed to retrieve sessions: " + ex.Message);
        }
    }
}

/// <summary>
/// DTO representing a user's session in the sessions list.
/// </summary>
public class UserSessionDto
{
    public Guid Id { get; set; }
    public string DeviceInfo { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime LastActivityAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsActive { get; set; }

    /// <summary>
    /// Gets a display-friendly "time ago" string for the last activity.
    /// </summary>
    public string GetLastActiveDisplay()
    {
        // LastActivityAt must be UTC. A future timestamp gives a negative span and shows as "just
        // now".
        var timeSince = DateTime.UtcNow - LastActivityAt;

        if (timeSince.TotalMinutes < 1)
            return "just now";

        // Values are truncated, so 90 seconds (1.5 minutes) shows as "1 minute ago".
        if (timeSince.TotalMinutes < 60)
            return $"{(int)timeSince.TotalMinutes} minute{((int)timeSince.TotalMinutes != 1 ? "s" : "")} ago";

        if (timeSince.TotalHours < 24)
            return $"{(int)timeSince.TotalHours} hour{((int)timeSince.TotalHours != 1 ? "s" : "")} ago";

        if (timeSince.TotalDays < 30)
            return $"{(int)timeSince.TotalDays} day{((int)timeSince.TotalDays != 1 ? "s" : "")} ago";

        // From 30 days on, the absolute date is shown, with the month name from the current
        // culture.
        return LastActivityAt.ToString("MMM d, yyyy");
    }

    /// <summary>
    /// Geographic location display string (e.g., "Mumbai, Maharashtra, India").
    /// </summary>
    public string? Location { get; set; }

    /// <summary>
    /// Gets location for display or falls back to IP address.
    /// </summary>
    public string GetLocationDisplay()
    {
        if (!string.IsNullOrEmpty(Location))
            return Location;
        
        if (string.IsNullOrEmpty(IpAddress))
            return "Unknown location";
        
        return $"IP: {IpAddress}";
    }
}
