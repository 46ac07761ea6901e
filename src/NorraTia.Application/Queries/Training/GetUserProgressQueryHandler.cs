/*
 * Builds a training progress summary for one user, read from the application database context.
 * HandleAsync resolves the user, loads their non-deleted certificates (optionally narrowed to one
 * category), and then, each in a single query, loads the required module counts and all module
 * progress rows for those certificates. Each list section (enrolled, completed, recent modules) is
 * filled only when its query flag is set. The totals at the end come both from those sections and
 * from the full certificate and progress sets. The result is null when no user can be resolved.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Training;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;
// GetUserProgressQuery.cs
public class GetUserProgressQueryHandler
    : IQueryHandler<GetUserProgressQuery, UserProgressDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetUserProgressQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    /// <summary>
    /// The explicit UserId wins; the current user is used only when the query leaves it null. An
    /// empty Guid from either source ends the lookup with null.
    /// </summary>
    public async Task<UserProgressDto?> HandleAsync(
        GetUserProgressQuery query,
        CancellationToken cancellationToken = default)
    {
        var userId = query.UserId ?? _currentUserService.UserId;

        if (userId == Guid.Empty) return null;

        var user = await _context.Users
            .Where(u => u.Id == userId)
            .Select(u => new { u.Id, u.DisplayName, u.ProfileImageUrl })
            .FirstOrDefaultAsync(cancellationToken);

        if (user is null) return null;

        var dto = new UserProgressDto
        {
            UserId = user.Id,
            DisplayName = user.DisplayName ?? "Anonymous",
            AvatarUrl = user.ProfileImageUrl
        };

        // Load certificates with related definitions in one go
        var certsQuery = _context.Certificates
            .Where(c => c.UserId == userId && c.DeletedAt == null);

        // A blank or unparsable category ignores the filter and returns every category rather than
        // none. Parsing is case-insensitive, and as with any Enum.TryParse, a numeric string also
        // parses.
        if (!string.IsNullOrWhiteSpace(query.Category) &&
            Enum.TryParse<CertificationCategory>(query.Category, true, out var category))
        {
            certsQuery = certsQuery.Where(c =>
                (int)c.CertificationDefinition.Category == (int)category);
        }

        var certificates = await certsQuery
            .Include(c => c.CertificationDefinition)
            .ToListAsync(cancellationToken);

        // Get certification module counts per definition
        var certDefIds = certificates
            .Select(c => c.CertificationDefinitionId)
            .Distinct()
            .ToList();

        // Only active, required, non-deleted modules are counted. A definition with no such
        // modules is missing from the dictionary and later reads as 0 total.
        var moduleCountsByDef = await _context.CertificationModules
            .Where(m => certDefIds.Contains(m.CertificationDefinitionId)
                     && m.IsActive
                     && m.IsRequired
                     && m.DeletedAt == null)
            .GroupBy(m => m.CertificationDefinitionId)
            .Select(g => new { CertDefId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.CertDefId, x => x.Count, cancellationToken);

        // Get all module progress for this user in this scope
        var certIds = certificates.Select(c => c.Id).ToList();

        // Progress for every loaded certificate is fetched once and grouped by certificate, so the
        // per-certificate loop below runs no further queries, and the totals at the end reuse the
        // same rows.
        var allProgress = await _context.ModuleProgresses
            .Where(mp => certIds.Contains(mp.CertificateId)
                      && mp.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var progressByCert = allProgress
            .GroupBy(mp => mp.CertificateId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Enrolled certifications
        if (query.IncludeInProgress)
        {
            foreach (var cert in certificates.Where(c => c.Status == CertificateStatus.InProgress))
            {
                var def = cert.CertificationDefinition;
                var totalModules = moduleCountsByDef.GetValueOrDefault(cert.CertificationDefinitionId, 0);
                // A certificate with no progress gets an empty list.
                var moduleProgress = progressByCert.GetValueOrDefault(cert.Id, []);
                var completed = moduleProgress.Count(p => p.Status == ModuleProgressStatus.Completed);
                // LastAccessedAt is nullable, so Max over an empty or all-null list yields null
                // instead of throwing.
                var lastAccessed = moduleProgress.Max(p => p.LastAccessedAt);
                // Integer division drops partial minutes: 170 seconds count as 2 minutes.
                var timeSpentMinutes = moduleProgress.Sum(p => p.TimeSpentSeconds) / 60;
                var estimatedTotalMinutes = (int)(def.EstimatedHours * 60);
                // Estimated hours of 2.5 give 150 minutes, so 40 minutes spent leaves 110. Time
                // beyond the estimate clamps at 0 rather than going negative.
                var remainingMinutes = Math.Max(0, estimatedTotalMinutes - timeSpentMinutes);

                // ProgressPercent for 2 of 3 modules is 66.666…, which rounds to 66.7. A
                // definition with zero required modules reports 0 instead of dividing by zero.
                dto.EnrolledCertifications.Add(new CertificateProgressDto
                {
                    CertificateId = cert.Id,
                    CertificationDefinitionId = def.Id,
                    Code = def.Code,
                    Name = def.Name,
                    Category = def.Category.ToString(),
                    Department = def.Department,
                    IconUrl = def.IconUrl,
                    BadgeColor = def.BadgeColor,
                    EnrolledAt = cert.EnrolledAt,
                    Status = cert.Status.ToString(),
                    Tier = cert.Tier.ToString(),
                    ModulesCompleted = completed,
                    TotalModules = totalModules,
                    ProgressPercent = totalModules > 0
                        ? Math.Round((decimal)completed / totalModules * 100, 1) : 0,
                    WrittenExamScore = cert.WrittenExamScore,
                    PracticalExamScore = cert.PracticalExamScore,
                    ExamAttempts = cert.ExamAttempts,
                    LastAccessedAt = lastAccessed,
                    EstimatedMinutesRemaining = remainingMinutes
                });
            }
        }

        // Completed certifications
        if (query.IncludeCompleted)
        {
            foreach (var cert in certificates.Where(c => c.Status == CertificateStatus.Certified))
            {
                var def = cert.CertificationDefinition;
                // When CompletedAt is missing, the date falls back to UpdatedAt, then to the
                // current UTC time. With that last fallback, the value changes between calls.
                dto.CompletedCertifications.Add(new CompletedCertificationDto
                {
                    CertificateId = cert.Id,
                    Code = def.Code,
                    Name = def.Name,
                    Category = def.Category.ToString(),
                    Department = def.Department,
                    IconUrl = def.IconUrl,
                    BadgeColor = def.BadgeColor,
                    Tier = cert.Tier.ToString(),
                    CompletedAt = cert.CompletedAt ?? cert.UpdatedAt ?? DateTime.UtcNow,
                    OverallScore = cert.OverallScore,
                    CertificateNumber = cert.CertificateNumber,
                    VerificationCode = cert.VerificationCode,
                    CertificatePdfUrl = cert.CertificatePdfUrl,
                    CurrentMultiplier = cert.CurrentMultiplier,
                    TotalHoursInRole = cert.TotalHoursInRole,
                    SuccessRate = cert.SuccessRate,
                    ExpiresAt = cert.ExpiresAt
                });
            }
        }

        // Recent modules
        if (query.IncludeRecentModules)
        {
            // This query filters by user rather than by the loaded certificates. The category
            // filter and deleted certificates therefore do not limit it, and it spans every
            // certification. Take applies after ordering, so the newest accesses are kept.
            var recentProgress = await _context.ModuleProgresses
                .Where(mp => mp.UserId == userId
                          && mp.DeletedAt == null
                          && mp.LastAccessedAt != null)
                .OrderByDescending(mp => mp.LastAccessedAt)
                .Take(query.RecentModuleLimit)
                .Include(mp => mp.Module)
                    .ThenInclude(m => m.CertificationDefinition)
                .ToListAsync(cancellationToken);

            dto.RecentModules = recentProgress.Select(mp =>
            {
                var mr = new RecentModuleDto
                {
                    ModuleId = mp.ModuleId,
                    ModuleCode = mp.Module.ModuleCode,
                    Title = mp.Module.Title,
                    CertificationName = mp.Module.CertificationDefinition.Name,
                    ThumbnailUrl = mp.Module.ThumbnailUrl
                };
                mr.ContentType = mp.Module.ContentType.ToString();
                mr.Status = mp.Status.ToString();
                mr.VideoCompletionPercent = mp.VideoCompletionPercent;
                mr.LastAccessedAt = mp.LastAccessedAt ?? DateTime.UtcNow;
                mr.DurationMinutes = mp.Module.DurationMinutes;
                return mr;
            }).ToList();
        }

        // These counts reflect only what the sections above added, so when IncludeCompleted or
        // IncludeInProgress is off, the matching count does not include those certificates.
        dto.TotalCertificationsEarned = dto.CompletedCertifications.Count;
        dto.TotalCertificationsInProgress = dto.EnrolledCertifications.Count;
        // Counted across every loaded certificate, whatever its status or the section flags, but
        // within the category filter.
        dto.TotalModulesCompleted = allProgress.Count(p => p.Status == ModuleProgressStatus.Completed);
        // 5400 seconds total gives 1.5 hours; the result is rounded to one decimal.
        dto.TotalTrainingHours = Math.Round(
            (decimal)allProgress.Sum(p => p.TimeSpentSeconds) / 3600, 1);

        // Scores from certificates of any status count toward the average; certificates without a
        // score are skipped, and with none the average is null.
        var examScores = certificates
            .Where(c => c.OverallScore.HasValue)
            .Select(c => c.OverallScore!.Value)
            .ToList();

        dto.AverageExamScore = examScores.Any()
            ? Math.Round(examScores.Average(), 1) : null;

        if (certificates.Any())
        {
            // The highest tier is picked by enum value. The multiplier is the largest one among
            // certificates at that tier only, not across all certificates.
            var highestTier = certificates.Max(c => c.Tier);
            dto.HighestTierAchieved = highestTier.ToString();
            dto.CurrentMultiplier = certificates
                .Where(c => c.Tier == highestTier)
                .Max(c => c.CurrentMultiplier);
        }

        return dto;
    }
}
