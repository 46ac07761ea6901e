/*
 * Estimates how well the current user remembers each module they have completed, from how long ago
 * they completed it and from its knowledge-check score, and returns the items weakest first. It
 * reads up to 50 of the most recently completed, non-deleted progress rows and skips rows with no
 * loaded module. An anonymous user gets an empty result. A failure while loading is logged, and
 * the items gathered so far are returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Handler that computes knowledge strength from ModuleProgress + KnowledgeCheck data.
/// Strength = completion recency decaying over time, plus a knowledge-check bonus, since there is no CRUD table for individual concepts.
/// </summary>
public class GetKnowledgeStrengthQueryHandler
    : IQueryHandler<GetKnowledgeStrengthQuery, KnowledgeStrengthDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetKnowledgeStrengthQueryHandler> _logger;

    public GetKnowledgeStrengthQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetKnowledgeStrengthQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<KnowledgeStrengthDto> HandleAsync(
        GetKnowledgeStrengthQuery query,
        CancellationToken cancellationToken = default)
    {
        var userId = _currentUserService.UserId;
        if (userId == Guid.Empty)
        {
            _logger.LogWarning("GetKnowledgeStrength: User not authenticated");
            return new KnowledgeStrengthDto();
        }

        var dto = new KnowledgeStrengthDto();

        try
        {
            // Fetch completed module progress for this user
            var completedModules = await _context.ModuleProgresses
                .Include(mp => mp.Module)
                    .ThenInclude(m => m.CertificationDefinition)
                .Include(mp => mp.Certificate)
                .Where(mp => mp.UserId == userId
                          && mp.DeletedAt == null
                          && mp.Status == Domain.Enums.ModuleProgressStatus.Completed
                          && mp.CompletedAt != null)
                .OrderByDescending(mp => mp.CompletedAt)
                .Take(50)
                .ToListAsync(cancellationToken);

            foreach (var mp in completedModules)
            {
                if (mp.Module is null)
                    continue;

                // CompletedAt is non-null because of the query filter; the fallback to now would
                // give zero days and therefore full strength.
                var daysSinceComplete = (DateTime.UtcNow - (mp.CompletedAt ?? DateTime.UtcNow)).TotalDays;
                var strength = CalculateMemoryStrength(daysSinceComplete, mp.KnowledgeCheckScore);

                // ConceptCode joins the certification code and the module code with a dot, using
                // "MOD" when the definition is missing; CertificationCode falls back to "Unknown"
                // instead.
                dto.Items.Add(new KnowledgeItemDto
                {
                    ConceptCode = $"{mp.Module.CertificationDefinition?.Code ?? "MOD"}.{mp.Module.ModuleCode}",
                    ConceptName = mp.Module.Title,
                    CertificationCode = mp.Module.CertificationDefinition?.Code ?? "Unknown",
                    Strength = strength,
                    LastReviewed = mp.CompletedAt ?? mp.LastAccessedAt ?? DateTime.UtcNow,
                    ModuleId = mp.ModuleId,
                    CertificateId = mp.CertificateId
                });
            }

            // Sort by strength ascending (weakest first)
            dto.Items = dto.Items.OrderBy(i => i.Strength).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading knowledge strength for user {UserId}", userId);
        }

        return dto;
    }

    /// <summary>
    /// Ebbinghaus-inspired decay model.
    /// 100 at day 0, 50 after ~30 days, floor 20.
    /// Knowledge-check score bumps strength by up to +9.
    /// </summary>
    private static int CalculateMemoryStrength(double daysSinceComplete, decimal? knowledgeCheckScore)
    {
        // The age falls into the first bracket it does not exceed: 10 days gives 65, 45 days gives
        // 35, anything over 60 days gives 20, and a zero or negative age gives 100. Seven days or
        // fewer yields at least 80, which KnowledgeStrengthDto counts as strong.
        int baseStrength = daysSinceComplete switch
        {
            <= 1 => 100,
            <= 3 => 90,
            <= 7 => 80,
            <= 14 => 65,
            <= 30 => 50,
            <= 60 => 35,
            _ => 20
        };

        // Knowledge check bonus (score is 0-100)
        if (knowledgeCheckScore != null)
        {
            // Decimal division followed by an int cast truncates toward zero in steps of 10
            // points. A score of 95 gives 25 / 10 = 2.5, truncated to 2, times 3 = +6; 100 gives
            // +9, and 75 gives 0. Scores below 70 produce a negative value that Math.Max clamps to
            // 0. So 10 days with a score of 95 yields 65 + 6 = 71, and Math.Min keeps the total at
            // or below 100.
            var bonus = (int)((knowledgeCheckScore.Value - 70) / 10) * 3; // up to +9
            baseStrength = Math.Min(100, baseStrength + Math.Max(0, bonus));
        }

        return baseStrength;
    }
}
