/*
 * Supplies the landing page with public demo wire posts. The handler keeps rows that are not
 * deleted, are flagged IsDemo and are at Public privacy. It orders them sticky first, then pinned,
 * then newest SentAt, caps the count at MaxPosts and projects each row to a WireDto inside the
 * database query. Any exception is logged and turned into a result with Success false, an empty
 * Posts list and a fixed message, so callers check Success rather than catching.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Landing;

/// <summary>
/// Query to get demo posts for landing page
/// </summary>
public class GetDemoPostsQuery : IQuery<GetDemoPostsResult>
{
    /// <summary>
    /// Passed straight to Take; the default keeps at most ten posts, and zero returns an empty
    /// list.
    /// </summary>
    public int MaxPosts { get; set; } = 10;
}

/// <summary>
/// Result of demo posts query
/// </summary>
public class GetDemoPostsResult
{
    public bool Success { get; set; }
    public List<WireDto> Posts { get; set; } = new();
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for GetDemoPostsQuery
/// </summary>
public class GetDemoPostsQueryHandler : IQueryHandler<GetDemoPostsQuery, GetDemoPostsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetDemoPostsQueryHandler> _logger;

    public GetDemoPostsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetDemoPostsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetDemoPostsResult> HandleAsync(GetDemoPostsQuery query, CancellationToken cancellationToken = default)
    {
        // The sort keys chain, so a sticky post from last month still comes before a non-sticky
        // pinned post sent today; null Content becomes an empty string and WireType is sent as
        // text.
        try
        {
            // Get demo posts that are public
            var posts = await _context.Wires
                .Where(w => w.DeletedAt == null)
                .Where(w => w.IsDemo)
                .Where(w => w.PrivacyLevel == PrivacyLevel.Public)
                .OrderByDescending(w => w.IsSticky)
                .ThenByDescending(w => w.IsPinned)
                .ThenByDescending(w => w.SentAt)
                .Take(query.MaxPosts)
                .Select(w => new WireDto
                {
                    Id = w.Id,
                    UserId = w.UserId,
                    OrganizationId = w.OrganizationId,
                    Content = w.Content ?? "",
                    WireType = w.WireType.ToString(),
                    SignalCount = w.SignalCount,
                    PlatformTalkCount = w.PlatformTalkCount,
                    RouteCount = w.RouteCount,
                    ViewCount = w.ViewCount,
                    IsPinned = w.IsPinned,
                    IsFlash = w.IsFlash,
                    SentAt = w.SentAt
                })
                .ToListAsync(cancellationToken);

            return new GetDemoPostsResult
            {
                Success = true,
                Posts = posts
            };
        }
        catch (Exception ex)
        {
            // Catching Exception also catches a cancellation, which is then reported as a failure
            // like any other error.
            _logger.LogError(ex, "Error retrieving demo posts for landing page");
            return new GetDemoPostsResult
            {
                Success = false,
                ErrorMessage = "Failed to retrieve demo posts"
            };
        }
    }
}
