/*
 * Builds a ranked leaderboard of active certificates for a single certification definition. The
 * handler first resolves the definition by id, or else by code. It then narrows the certificates
 * by time period, tier and optionally the caller's organization, and loads the matching rows with
 * their users into memory. The rows are sorted by the chosen leaderboard type, and every position
 * is turned into an entry through CreateLeaderboardEntry, which in turn calls
 * CalculateOverallScore. Paging happens in memory, so ranks and the current user's entry reflect
 * the full filtered set and not just the page.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Training;
using NorraTia.Application.Interfaces;
using LeaderboardEntryDto = NorraTia.Application.DTOs.Training.LeaderboardEntryDto;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

public class GetCertificationLeaderboardQuery : IQuery<CertificationLeaderboardDto>
{
    /// <summary>
    /// An empty Guid counts as absent, so CertificationCode is used instead.
    /// </summary>
    public Guid? CertificationId { get; set; }
    public string? CertificationCode { get; set; }
    public string? Tier { get; set; }
    /// <summary>
    /// Recognised values are "ByHours" and "BySuccessRate"; any other value, including the default,
    /// sorts by exam score.
    /// </summary>
    public string LeaderboardType { get; set; } = "ByScore";
    /// <summary>
    /// "Weekly" and "Monthly" narrow by completion date; any other value leaves the period
    /// unfiltered.
    /// </summary>
    public string TimePeriod { get; set; } = "AllTime";
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 25;
    public bool IncludeCurrentUser { get; set; } = true;
    /// <summary>
    /// Only "Organization" changes behaviour; any other value keeps the leaderboard global.
    /// </summary>
    public string Scope { get; set; } = "Global";
}

public class GetCertificationLeaderboardQueryHandler : IQueryHandler<GetCertificationLeaderboardQuery, CertificationLeaderboardDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetCertificationLeaderboardQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<CertificationLeaderboardDto?> HandleAsync(GetCertificationLeaderboardQuery query, CancellationToken cancellationToken = default)
    {
        var currentUserId = _currentUserService.UserId;

        // Find certification definition
        var certDefQuery = _context.CertificationDefinitions
            .Where(c => c.IsActive && c.DeletedAt == null);

        // Id takes precedence over code. With neither id nor code there is nothing to rank, so the
        // handler returns null.
        if (query.CertificationId.HasValue && query.CertificationId != Guid.Empty)
            certDefQuery = certDefQuery.Where(c => c.Id == query.CertificationId.Value);
        else if (!string.IsNullOrWhiteSpace(query.CertificationCode))
        {
            // The code is upper-cased here before the comparison is sent to the database.
            var codeUpper = query.CertificationCode.ToUpperInvariant();
            certDefQuery = certDefQuery.Where(c => c.Code == codeUpper);
        }
        else
            return null;

        var certDef = await certDefQuery.FirstOrDefaultAsync(cancellationToken);
        if (certDef == null)
            return null;

        var certificatesQuery = _context.Certificates
            .Where(c => c.CertificationDefinitionId == certDef.Id && c.Status == CertificateStatus.Active && c.DeletedAt == null);

        // An unknown period maps to DateTime.MinValue, which acts as a sentinel for "no cutoff".
        // For example, "Yearly" adds no date filter at all.
        if (query.TimePeriod != "AllTime")
        {
            var cutoffDate = query.TimePeriod switch
            {
                "Weekly" => DateTime.UtcNow.AddDays(-7),
                "Monthly" => DateTime.UtcNow.AddMonths(-1),
                _ => DateTime.MinValue
            };

            if (cutoffDate != DateTime.MinValue)
                certificatesQuery = certificatesQuery.Where(c => c.CompletedAt >= cutoffDate);
        }

        // A tier that fails to parse (case-insensitively) is ignored rather than rejected, so the
        // result falls back to all tiers.
        if (!string.IsNullOrWhiteSpace(query.Tier) && Enum.TryParse<CertificationTier>(query.Tier, true, out var tierFilter))
            certificatesQuery = certificatesQuery.Where(c => c.Tier == tierFilter);

        string? organizationName = null;
        // When the caller has no organization (an empty Guid), the scope silently stays global and
        // OrganizationName stays null.
        if (query.Scope == "Organization")
        {
            var orgId = _currentUserService.OrganizationId;
            if (orgId != Guid.Empty)
            {
                // This stays an unexecuted IQueryable, so the Contains below is translated into a
                // subquery instead of loading member ids.
                var orgMemberUserIds = _context.OrganizationMemberships
                    .Where(m => m.OrganizationId == orgId && m.DeletedAt == null)
                    .Select(m => m.UserId);

                certificatesQuery = certificatesQuery.Where(c => orgMemberUserIds.Contains(c.UserId));

                organizationName = await _context.Organizations
                    .Where(o => o.Id == orgId && o.DeletedAt == null)
                    .Select(o => o.Name)
                    .FirstOrDefaultAsync(cancellationToken);
            }
        }

        // User is included because CreateLeaderboardEntry reads DisplayName and ProfileImageUrl.
        // All matching rows are materialised because sorting, ranking and paging happen in memory.
        var certificates = await certificatesQuery
            .Include(c => c.User)
            .ToListAsync(cancellationToken);

        List<Certificate> sortedCertificates;
        switch (query.LeaderboardType)
        {
            case "ByHours":
                sortedCertificates = certificates
                    .OrderByDescending(c => c.TotalHoursInRole)
                    .ToList();
                break;
            case "BySuccessRate":
                sortedCertificates = certificates
                    .OrderByDescending(c => c.SuccessRate)
                    .ThenByDescending(c => c.TotalSessions)
                    .ToList();
                break;
            default:
                // The default sort uses the raw exam score, with null treated as 0, and not the
                // weighted score from CalculateOverallScore. Ties are broken by hours.
                sortedCertificates = certificates
                    .OrderByDescending(c => c.OverallScore ?? 0)
                    .ThenByDescending(c => c.TotalHoursInRole)
                    .ToList();
                break;
        }

        // Calculate stats
        var totalCertified = certificates.Count;
        // Both totals cover the whole filtered set, so they are not limited to the current page.
        var totalMasterCertified = certificates.Count(c => c.Tier == CertificationTier.Master);

        // Paginate
        var totalPages = (int)Math.Ceiling(sortedCertificates.Count / (double)query.PageSize);

        var dto = new CertificationLeaderboardDto
        {
            CertificationCode = certDef.Code,
            CertificationName = certDef.Name,
            Category = certDef.Category.ToString(),
            Department = certDef.Department,
            IconUrl = certDef.IconUrl,
            TotalCertified = totalCertified,
            TotalMasterCertified = totalMasterCertified,
            LeaderboardType = query.LeaderboardType,
            TimePeriod = query.TimePeriod,
            Scope = query.Scope,
            OrganizationName = organizationName,
            TotalPages = totalPages,
            CurrentPage = query.Page,
            PageSize = query.PageSize
        };

        // Get entries for current page
        for (int i = 0; i < sortedCertificates.Count; i++)
        {
            // Rank is the position in the full sorted list, so tied values still get distinct
            // consecutive ranks.
            var cert = sortedCertificates[i];
            var entry = CreateLeaderboardEntry(cert, i + 1, currentUserId);

            // For example, Page 2 with PageSize 25 keeps indexes 25 to 49, which are ranks 26 to
            // 50.
            var pageStart = (query.Page - 1) * query.PageSize;
            var pageEnd = pageStart + query.PageSize;

            if (i >= pageStart && i < pageEnd)
            {
                dto.Entries.Add(entry);
            }

            // Check if current user
            if (query.IncludeCurrentUser && cert.UserId == currentUserId)
            {
                dto.CurrentUserEntry = entry;
            }
        }

        return dto;
    }

    /// <summary>
    /// Maps one certificate to a row. A missing user shows as "Anonymous", and ExamScore keeps the
    /// raw score alongside the weighted one.
    /// </summary>
    private LeaderboardEntryDto CreateLeaderboardEntry(Certificate cert, int rank, Guid currentUserId)
    {
        // Calculate overall score
        var overallScore = CalculateOverallScore(cert);

        return new LeaderboardEntryDto
        {
            Rank = rank,
            UserId = cert.UserId,
            DisplayName = cert.User?.DisplayName ?? "Anonymous",
            AvatarUrl = cert.User?.ProfileImageUrl,
            Tier = cert.Tier.ToString(),
            ExamScore = cert.OverallScore,
            OverallScore = overallScore,
            TotalHoursInRole = cert.TotalHoursInRole,
            SuccessRate = cert.SuccessRate,
            TotalSessions = cert.TotalSessions,
            CurrentMultiplier = cert.CurrentMultiplier,
            CompletedAt = cert.CompletedAt,
            CertificateNumber = cert.CertificateNumber,
            Specialization = cert.Specialization,
            IsCurrentUser = cert.UserId == currentUserId
        };
    }

    private decimal CalculateOverallScore(Certificate cert)
    {
        // Weighted scoring: Exam score (40%), Hours experience (30%), Success rate (30%)
        var examWeight = (cert.OverallScore ?? 0) * 0.4m;
        // Hours are scaled so that 500 hours gives 100, and the result is capped at 100. For
        // example, 1000 hours gives 200, capped to 100, which contributes 30.
        var hoursWeight = Math.Min(cert.TotalHoursInRole / 500 * 100, 100) * 0.3m;
        var successWeight = cert.SuccessRate * 0.3m;

        // Worked example: an exam score of 80 gives 32, 1000 hours gives 30, and a success rate of
        // 90 gives 27, for a total of 89.0.
        return Math.Round(examWeight + hoursWeight + successWeight, 1);
    }
}
