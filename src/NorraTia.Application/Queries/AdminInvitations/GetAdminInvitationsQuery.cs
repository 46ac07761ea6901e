/*
 * Serves a paged, searchable list of admin invitations along with per-status counts and an
 * acceptance percentage. The handler first applies the optional search term and loads every match
 * into memory to compute the counts. It then adds the status filter to the same query and fetches
 * one page, projected into DTOs. As a result, the counts reflect the search but not the status
 * filter.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.AdminInvitations;

public class GetAdminInvitationsQuery : IQuery<GetAdminInvitationsResult>
{
    public string? SearchTerm { get; set; }
    /// <summary>
    /// Compared case-insensitively. Any value other than pending, accepted, expired or revoked
    /// returns every invitation.
    /// </summary>
    public string StatusFilter { get; set; } = "all"; // all, pending, accepted, expired, revoked
    /// <summary>
    /// One-based. The handler skips (PageNumber - 1) * PageSize rows, so page 3 with size 20 skips
    /// 40.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class GetAdminInvitationsResult
{
    public List<AdminInvitationDto> Invitations { get; set; } = new();
    public int TotalCount { get; set; }
    public int PendingCount { get; set; }
    public int AcceptedCount { get; set; }
    public int ExpiredCount { get; set; }
    public int RevokedCount { get; set; }
    /// <summary>
    /// Accepted invitations as a percentage of all search matches, rounded to one decimal place. It
    /// is 0 when nothing matches.
    /// </summary>
    public decimal ConversionRate { get; set; }
}

public class AdminInvitationDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public Guid SubscriptionPlanId { get; set; }
    public string SubscriptionPlanName { get; set; } = string.Empty;
    public string? PersonalMessage { get; set; }
    public string? Source { get; set; }
    public Guid InvitedBy { get; set; }
    public string InvitedByName { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public bool EmailSent { get; set; }
    public DateTime? EmailSentAt { get; set; }
    public bool IsAccepted { get; set; }
    public DateTime? AcceptedAt { get; set; }
    public Guid? AcceptedByUserId { get; set; }
    public bool IsRevoked { get; set; }
    public DateTime? RevokedAt { get; set; }
    public int ViewCount { get; set; }
    public DateTime? LastViewedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Set by GetStatus.
    /// </summary>
    public string Status { get; set; } = string.Empty; // Pending, Pending Send, Accepted, Expired, Revoked
}

public class GetAdminInvitationsQueryHandler : IQueryHandler<GetAdminInvitationsQuery, GetAdminInvitationsResult>
{
    private readonly IApplicationDbContext _context;

    public GetAdminInvitationsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetAdminInvitationsResult> HandleAsync(
        GetAdminInvitationsQuery query,
        CancellationToken cancellationToken)
    {
        // Captured once so that the counts, the status filter and the Status labels all judge
        // expiry against the same instant.
        var now = DateTime.UtcNow;
        var baseQuery = _context.AdminInvitations
            .Include(i => i.SubscriptionPlan)
            .AsQueryable();

        // Apply search filter
        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            // Email, source and inviter name are lowercased and matched by substring, so the
            // search ignores case. A null Source is skipped rather than compared.
            var searchTerm = query.SearchTerm.ToLower();
            baseQuery = baseQuery.Where(i =>
                i.Email.ToLower().Contains(searchTerm) ||
                (i.Source != null && i.Source.ToLower().Contains(searchTerm)) ||
                i.InvitedByName.ToLower().Contains(searchTerm));
        }

        // Get counts for all statuses from filtered base query (before status filter)
        var allInvitations = await baseQuery.ToListAsync(cancellationToken);

        // Pending and expired both exclude accepted and revoked invitations and differ only on
        // ExpiresAt. An invitation expiring exactly now counts as expired. Accepted and revoked
        // are counted independently of each other and of expiry.
        var pendingCount = allInvitations.Count(i => !i.IsAccepted && !i.IsRevoked && i.ExpiresAt > now);
        var acceptedCount = allInvitations.Count(i => i.IsAccepted);
        var expiredCount = allInvitations.Count(i => !i.IsAccepted && !i.IsRevoked && i.ExpiresAt <= now);
        var revokedCount = allInvitations.Count(i => i.IsRevoked);
        // Counts every search match regardless of status and is the divisor for the conversion
        // rate. For example, 7 accepted out of 40 gives 17.5.
        var totalCount = allInvitations.Count;

        // Calculate conversion rate
        decimal conversionRate = totalCount > 0
            ? Math.Round((decimal)acceptedCount / totalCount * 100, 1)
            : 0;

        // Apply status filter
        baseQuery = query.StatusFilter.ToLower() switch
        {
            "pending" => baseQuery.Where(i => !i.IsAccepted && !i.IsRevoked && i.ExpiresAt > now),
            "accepted" => baseQuery.Where(i => i.IsAccepted),
            "expired" => baseQuery.Where(i => !i.IsAccepted && !i.IsRevoked && i.ExpiresAt <= now),
            "revoked" => baseQuery.Where(i => i.IsRevoked),
            _ => baseQuery
        };

        // Apply pagination
        var invitations = await baseQuery
            .OrderByDescending(i => i.CreatedAt)
            .Skip((query.PageNumber - 1) * query.PageSize)
            .Take(query.PageSize)
            .Select(i => new AdminInvitationDto
            {
                Id = i.Id,
                Email = i.Email,
                Token = i.Token,
                SubscriptionPlanId = i.SubscriptionPlanId,
                SubscriptionPlanName = i.SubscriptionPlan != null ? i.SubscriptionPlan.Name : "Unknown",
                PersonalMessage = i.PersonalMessage,
                Source = i.Source,
                InvitedBy = i.InvitedBy,
                InvitedByName = i.InvitedByName,
                ExpiresAt = i.ExpiresAt,
                EmailSent = i.EmailSent,
                EmailSentAt = i.EmailSentAt,
                IsAccepted = i.IsAccepted,
                AcceptedAt = i.AcceptedAt,
                AcceptedByUserId = i.AcceptedByUserId,
                IsRevoked = i.IsRevoked,
                RevokedAt = i.RevokedAt,
                ViewCount = i.ViewCount,
                LastViewedAt = i.LastViewedAt,
                CreatedAt = i.CreatedAt,
                Status = GetStatus(i.IsAccepted, i.IsRevoked, i.ExpiresAt, i.EmailSent, now)
            })
            .ToListAsync(cancellationToken);

        // TotalCount covers all search matches across statuses, not only those passing
        // StatusFilter.
        return new GetAdminInvitationsResult
        {
            Invitations = invitations,
            TotalCount = totalCount,
            PendingCount = pendingCount,
            AcceptedCount = acceptedCount,
            ExpiredCount = expiredCount,
            RevokedCount = revokedCount,
            ConversionRate = conversionRate
        };
    }

    /// <summary>
    /// Checks in priority order: accepted beats revoked, and revoked beats expired. Only a live
    /// invitation is split by whether its email has gone out. It is called inside the final Select,
    /// which EF Core evaluates on the client for the top-level projection.
    /// </summary>
    private static string GetStatus(bool isAccepted, bool isRevoked, DateTime expiresAt, bool emailSent, DateTime now)
    {
        if (isAccepted) return "Accepted";
        if (isRevoked) return "Revoked";
        if (now > expiresAt) return "Expired";
        if (!emailSent) return "Pending Send";
        return "Pending";
    }
}
