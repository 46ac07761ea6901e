/*
 * Computes scoring multipliers from a user's certified certificates, reading them through a tenant
 * database context that each async method creates and disposes itself. Role lookups pick the
 * highest-tier certified certificate whose definition code or department equals the role string.
 * Aggregate lookups combine every certified certificate the user holds. Hours and success rate map
 * to fixed multiplier bands through two pure switch methods, which the async methods reuse, and
 * badge data adds a tier icon class and colour for display.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Certification;

/// <summary>
/// Service for calculating certification-based scoring adjustments.
/// Provides multipliers based on user certifications, experience, and success rate.
/// </summary>
public class CertificationScoringService : ICertificationScoringService
{
    /// <summary>
    /// Supplies a short-lived context per operation, so no context is held between calls.
    /// </summary>
    private readonly IDbContextFactory<TenantDbContext> _dbContextFactory;
    private readonly ILogger<CertificationScoringService> _logger;

    // Default multiplier when no certification applies
    private const decimal ExpTierNovice = 1.0m;

    public CertificationScoringService(
        IDbContextFactory<TenantDbContext> dbContextFactory,
        ILogger<CertificationScoringService> logger)
    {
        _dbContextFactory = dbContextFactory;
        _logger = logger;
    }

    public async Task<ScoringResult> CalculateFinalScoreAsync(
        int basePoints, 
        Guid userId, 
        string roleType, 
        CancellationToken cancellationToken = default)
    {
        // Only BasePoints is set here, so a user without a matching certificate gets whatever
        // defaults ScoringResult gives the multiplier properties.
        var result = new ScoringResult
        {
            BasePoints = basePoints
        };

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Get user's certificate for this role (best tier)
        var certificate = await context.Certificates
            .Include(c => c.CertificationDefinition)
            .Where(c => c.UserId == userId &&
                        c.Status == CertificateStatus.Certified &&
                        c.CertificationDefinition != null &&
                        (c.CertificationDefinition.Code == roleType || 
                         c.CertificationDefinition.Department == roleType))
            .OrderByDescending(c => c.Tier)
            .FirstOrDefaultAsync(cancellationToken);

        // Null when the user has no certified certificate for this role code or department.
        if (certificate != null)
        {
            result.CertificationMultiplier = certificate.CurrentMultiplier;
            result.CertificationName = certificate.CertificationDefinition?.Name;
            result.TierName = certificate.Tier.ToString();
            // Experience and success multipliers come from this one certificate, not from totals
            // across roles; for example, 120 hours gives 1.3 and an 88 success rate gives 1.2.
            result.ExperienceMultiplier = GetExperienceMultiplier(certificate.TotalHoursInRole);
            result.SuccessRateMultiplier = GetSuccessRateMultiplier(certificate.SuccessRate);
        }

        // FinalPoints is read from ScoringResult rather than computed in this method.
        _logger.LogDebug(
            "Calculated score for user {UserId} role {Role}: Base={Base} Final={Final} (Cert={CertMult:F2} Exp={ExpMult:F2} Success={SuccessMult:F2})",
            userId, roleType, basePoints, result.FinalPoints,
            result.CertificationMultiplier, result.ExperienceMultiplier, result.SuccessRateMultiplier);

        return result;
    }

    public async Task<UserMultipliers> GetUserMultipliersAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var certificates = await context.Certificates
            .Include(c => c.CertificationDefinition)
            .Where(c => c.UserId == userId && c.Status == CertificateStatus.Certified)
            .ToListAsync(cancellationToken);

        var multipliers = new UserMultipliers
        {
            UserId = userId,
            TotalCertifications = certificates.Count,
            MasterCertifications = certificates.Count(c => c.Tier == CertificationTier.Master)
        };

        // Max and Average throw on an empty sequence, so with no certificates the aggregate fields
        // keep their defaults.
        if (certificates.Any())
        {
            multipliers.HighestCertificationMultiplier = certificates.Max(c => c.CurrentMultiplier);
            multipliers.AverageCertificationMultiplier = certificates.Average(c => c.CurrentMultiplier);
            
            // Hours are summed across all roles before banding, so 40 and 30 hours give 70 and a
            // 1.2 multiplier, though each alone would give 1.1.
            var totalHours = certificates.Sum(c => c.TotalHoursInRole);
            multipliers.TotalExperienceMultiplier = GetExperienceMultiplier(totalHours);

            var totalSessions = certificates.Sum(c => c.TotalSessions);
            var successfulSessions = certificates.Sum(c => c.SuccessfulSessions);
            // Expressed as a percentage, e.g. 45 successful of 60 sessions gives 75; zero sessions
            // yields 0 instead of dividing by zero.
            multipliers.OverallSuccessRate = totalSessions > 0 
                ? (decimal)successfulSessions / totalSessions * 100 
                : 0;

            // Group by department/role
            foreach (var cert in certificates)
            {
                // Certificates without a loaded definition share the "Unknown" key, and each key
                // keeps the highest multiplier seen.
                var roleCode = cert.CertificationDefinition?.Code ?? "Unknown";
                if (!multipliers.MultipliersByRole.ContainsKey(roleCode) ||
                    multipliers.MultipliersByRole[roleCode] < cert.CurrentMultiplier)
                {
                    multipliers.MultipliersByRole[roleCode] = cert.CurrentMultiplier;
                }
            }
        }

        return multipliers;
    }

    public async Task<decimal> GetCertificationMultiplierAsync(
        Guid userId, 
        string roleType, 
        CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Same filter and tier ordering as CalculateFinalScoreAsync, but it projects only the
        // multiplier, so no match yields the decimal default 0.
        var certificate = await context.Certificates
            .Include(c => c.CertificationDefinition)
            .Where(c => c.UserId == userId &&
                        c.Status == CertificateStatus.Certified &&
                        c.CertificationDefinition != null &&
                        (c.CertificationDefinition.Code == roleType || 
                         c.CertificationDefinition.Department == roleType))
            .OrderByDescending(c => c.Tier)
            .Select(c => c.CurrentMultiplier)
            .FirstOrDefaultAsync(cancellationToken);

        // A zero or negative multiplier falls back to 1.0, the same as having no certificate.
        return certificate > 0 ? certificate : ExpTierNovice;
    }

    public decimal GetExperienceMultiplier(decimal hoursInRole)
    {
        // Each band includes its lower bound and excludes its upper bound: 9.99 hours gives 1.0,
        // 10 gives 1.1, and 500 or more gives 1.5; negative hours land in the first band.
        return hoursInRole switch
        {
            < 10 => 1.0m,       // Novice
            < 50 => 1.1m,       // Developing
            < 100 => 1.2m,      // Competent
            < 250 => 1.3m,      // Proficient
            < 500 => 1.4m,      // Expert
            _ => 1.5m           // Master
        };
    }

    public decimal GetSuccessRateMultiplier(decimal successRate)
    {
        // The thresholds treat the rate as a 0–100 percentage, matching OverallSuccessRate: 70
        // gives 1.1, 94.9 gives 1.2, and 95 or more gives 1.3; only rates below 50 reduce the
        // score.
        return successRate switch
        {
            < 50 => 0.9m,       // Below average - slight penalty
            < 70 => 1.0m,       // Average
            < 85 => 1.1m,       // Good
            < 95 => 1.2m,       // Great
            _ => 1.3m           // Excellent
        };
    }

    public async Task<List<CertificationBadgeInfo>> GetUserBadgesAsync(
        Guid userId, 
        int maxBadges = 5, 
        CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Sorting by tier and then multiplier before Take keeps the strongest certificates;
        // maxBadges of 0 returns an empty list.
        var certificates = await context.Certificates
            .Include(c => c.CertificationDefinition)
            .Where(c => c.UserId == userId && c.Status == CertificateStatus.Certified)
            .OrderByDescending(c => c.Tier)
            .ThenByDescending(c => c.CurrentMultiplier)
            .Take(maxBadges)
            .ToListAsync(cancellationToken);

        // A missing definition falls back to "Unknown" and "General", and a missing completion
        // date reports the current UTC year.
        return certificates.Select(c => new CertificationBadgeInfo
        {
            CertificateId = c.Id,
            CertificationName = c.CertificationDefinition?.Name ?? "Unknown",
            Department = c.CertificationDefinition?.Department ?? "General",
            TierName = c.Tier.ToString(),
            TierLevel = (int)c.Tier,
            Multiplier = c.CurrentMultiplier,
            YearEarned = c.CompletedAt?.Year ?? DateTime.UtcNow.Year,
            IconClass = GetTierIcon(c.Tier),
            BadgeColor = GetTierColor(c.Tier)
        }).ToList();
    }

    /// <summary>
    /// Returns Font Awesome class names; any tier not listed gets a generic circle.
    /// </summary>
    private static string GetTierIcon(CertificationTier tier) => tier switch
    {
        CertificationTier.Trainee => "fas fa-seedling",
        CertificationTier.Certified => "fas fa-certificate",
        CertificationTier.Advanced => "fas fa-star",
        CertificationTier.Master => "fas fa-crown",
        _ => "fas fa-circle"
    };

    /// <summary>
    /// Any tier not listed shares the Trainee colour.
    /// </summary>
    private static string GetTierColor(CertificationTier tier) => tier switch
    {
        CertificationTier.Trainee => "#64748b",  // slate
        CertificationTier.Certified => "#10b981", // emerald
        CertificationTier.Advanced => "#f59e0b",  // amber
        CertificationTier.Master => "#a855f7",    // purple
        _ => "#64748b"
    };
}
